/*
 * Shared sizes and String.Format patterns: byte lengths used by the hashing and paged-file code,
 * plus a SQL quote, a space and display formats.
 */
namespace BaseLibrary
{
    public class Constants
    {
        /// <summary>
        /// Twenty bytes is the length of a SHA-1 digest. The paged file code writes and reads its
        /// hashes at this size.
        /// </summary>
        public const int HASH_SIZE = 20;
        public const int GUID_SIZE = 16;
        public const int KEY_SIZE = 32;
        public const int INITVECTOR_SIZE = 16;

        public const string QUOTE_SQL = "'";
        public const string SPACE = " ";

        //formatting constants
        public const string IntegerDisplayFormat = "{0:#,0}";
        public const string IntegerEditFormat = "{0:#,0}";
        /// <summary>
        /// For example, 1234 formats as 1,234 and 1234.5 as 1,234.5, with up to six decimals shown;
        /// the separators follow the current culture.
        /// </summary>
        public const string QuantityDisplayFormat = "{0:#,0.######}";
        /// <summary>
        /// The '/' characters are replaced by the current culture's date separator.
        /// </summary>
        public const string DateDisplayFormat = "{0:MM/dd/yyyy}";
        public const string PercentageFormat = "{0:0.0}";
    }
}
