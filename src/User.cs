/*
 * Holds one user's profile for the station: identifiers and card UID, display language and font,
 * debt and overdue flags, e-mail and social-network tokens. Vk.SendMessageOnWall writes the token
 * it uses into the current user's VkToken.
 */
using System.Security.Cryptography;
using RfidStation.Utils;
using RfidStation.Utils.Enums;

namespace RfidStation
{
    public class User
    {
        public int SqlId;
        public string UserName { get; set; } = "";

        public Languages Lang { get; set; }

        public FontTypes FontType { get; set; }

        public string CardUid { get; set; } = "";

        public string Id { get; set; } = "";

        /// <summary>
        /// Unlike most string properties here, Category and EMail have no initializer, so they
        /// start as null.
        /// </summary>
        public string Category { get; set; }

        public bool IsUserHaveDebts { get; set; }

        public BriviRix.UserDebt Debt { get; set; }

        public string VkToken { get; set; } = "";

        public string FbToken { get; set; } = "";

        public string EMail { get; set; }

        public bool HasOverdueBooks { get; set; }

        public DbType DbType { get; set; }

        /// <summary>
        /// Defaults to Russian with the normal font. The other constructor sets both explicitly.
        /// </summary>
        public User()
        {
            Lang = Languages.Ru;
            FontType = FontTypes.Normal;
        }

        public User(Languages lang, FontTypes fontType)
        {
            Lang = lang;
            FontType = fontType;
        }
    }
}
