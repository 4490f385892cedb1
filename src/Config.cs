using BCommon;
using MongoDB.Bson;

namespace MelvaVex
{
    /// <summary>
    /// Program settings kept by section in the settings document of the home folder (melvavex.ini).
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// The whole-number setting key of section; the default when the section, the key or a
        /// number is missing.
        /// </summary>
        public static int GetInteger(string section, string key, int defaultValue)
        {
            BsonDocument ini = BTools.GetIni();
            if (ini.Contains(section) && ini[section].IsBsonDocument)
            {
                BsonDocument s = ini[section].AsBsonDocument;
                if (s.Contains(key) && s[key].IsNumeric)
                    return s[key].ToInt32();
            }
            return defaultValue;
        }
    }
}
