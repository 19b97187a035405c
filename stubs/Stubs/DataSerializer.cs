// Stand-in for the protobuf-net-data package (ProtoBuf.Data), which no package registry serves.
// Only the two members that MelteNix calls are here. The rows travel as DataTable's own XML with
// its schema, so column names, column types and null values come back as they went in.
using System.Data;
using System.IO;

namespace ProtoBuf.Data
{
    public static class DataSerializer
    {
        public static void Serialize(Stream stream, IDataReader reader)
        {
            var table = new DataTable("Table");
            table.Load(reader);
            table.WriteXml(stream, XmlWriteMode.WriteSchema);
        }

        public static IDataReader Deserialize(Stream stream)
        {
            var table = new DataTable();
            table.ReadXml(stream);
            return table.CreateDataReader();
        }
    }
}
