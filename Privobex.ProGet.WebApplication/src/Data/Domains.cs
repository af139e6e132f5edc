/*
 * Defines the two one-letter Yes/No codes, maps each to a display name, and lists them.
 */
using System;
namespace Privobex.ProGet.WebApplication.Data
{
    internal static class Domains
    {
        public static class YN
        {
            public const string Yes = "Y";
            public const string No = "N";
            /// <summary>
            /// Reuses GetName's switch, so anything but exactly "Y" or "N" throws
            /// ArgumentOutOfRangeException, including null and lowercase letters.
            /// </summary>
            public static void Validate(string code)
            {
                GetName(code);
            }

            public static string GetName(string code)
            {
                switch (code)
                {
                    case Yes: return "Yes";
                    case No: return "No";

                    default: throw new ArgumentOutOfRangeException("code");
                }
            }
            public static string[] ToArray()
            {
                return new string[] { Yes, No };
            }
        }
    }
}
