/*
 * Creates new AES keys and IVs and random registration codes, and packs a collection of
 * IStreamable items into a byte array and back. The array holds a 4-byte count, then each item as
 * its SaveToStream writes it. Loading works only when each item's LoadFromStream reads exactly
 * what its SaveToStream wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace BaseLibrary
{
    public static class Utilities
    {
        public static byte[] NewInitVector()
        {
            var aes = Aes.Create();
            aes.GenerateIV();
            return aes.IV;
        }
        public static byte[] NewKey()
        {
            var aes = Aes.Create();
            aes.GenerateKey();
            return aes.Key;
        }
        /// <summary>
        /// Returns five bytes from a cryptographic random generator.
        /// </summary>
        public static byte[] NewRegCode()
        {
            var rngCsp = new RNGCryptoServiceProvider();
            byte[] data = new byte[5];
            rngCsp.GetBytes(data);
            return data;
        }
        public static byte[] SaveCollectionToByteArray<T>(this ObservableCollection<T> collection) where T : IStreamable
        {
            MemoryStream ms = new MemoryStream();

            Streamer.WriteInt32(ms, collection.Count);
            foreach(T t in collection)
            {
                t.SaveToStream(ms);
            }

            ms.Position = 0;
            return ms.ToArray();
        }

        /// <summary>
        /// Each item is created with new T() and filled by LoadFromStream in stored order. A short
        /// or malformed array makes Streamer throw.
        /// </summary>
        public static ObservableCollection<T> LoadCollectionFromByteArray<T>(byte[] data) where T : IStreamable, new()
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(data, 0, data.Length);
            ms.Position = 0;

            ObservableCollection<T> list = new ObservableCollection<T>();
            int iSize = Streamer.ReadInt32(ms);

            for(int i = 0; i < iSize; i++)
            {
                T t = new T();
                t.LoadFromStream(ms);
                list.Add(t);
            }

            return list; 
        }
    }
}
