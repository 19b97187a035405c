/*
 * Keeps an application token and key in a shared instance that is created on first access. Both
 * start from the default values and can be replaced through their setters.
 */
using System;
using BaseLibrary;

namespace MelteNix
{
	public class SharedConstants
	{
		public const string ADMINPERMISSION = "ADMIN";
		public const string REVIEWERPERMISSION = "REVIEWER";

		/// <summary>
		/// Computed by converting the hex text on every read rather than stored in a field.
		/// </summary>
		public static byte[] DefaultPublicKey
		{
			get
			{
				return HexConvert.FromHex("0000000000000000000000000000000000000000000000000000000000000000");
			}
		}

		public static Guid DefaultPublicToken
		{
			get
			{
				return HexConvert.FromHexToGuid("00000000000000000000000000000000");
			}
		}

		private static SharedConstants instance;

		public static SharedConstants Instance
		{
			get
			{
				// The constructor stays public, so other instances with their own values can also
				// exist beside this one.
				if(instance == null)
				{
					instance = new SharedConstants();
				}

				return instance;
			}
		}

		public Guid AppToken { get; set; }
		public byte[] AppKey { get; set; }

		public SharedConstants()
		{
			AppToken = DefaultPublicToken;
			AppKey = DefaultPublicKey;
		}
	}
}
