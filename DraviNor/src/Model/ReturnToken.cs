/*
 * Holds the fields read from a token's claims; ClientGuid stays private and is reached only
 * through SetClientGuid and GetClientGuid, and Issuer keeps its default unless an iss claim
 * overwrites it.
 */
using System;

namespace DraviNor.Model
{
    public class ReturnToken
    {
        #region Properties
        public string Issuer { get; set; } = "SELNEREL";
        public string TWUser { get; set; } = "";
        private string ClientGuid { get; set; } = "";
        public DateTime CreationUTC { get; set; }
        public DateTime ExpirationUTC { get; set; }
        #endregion

        #region Methods
        public void SetClientGuid(string guid)
        {
            this.ClientGuid = guid;
        }

        public string GetClientGuid()
        {
            return this.ClientGuid;
        }
        #endregion
    }
}
