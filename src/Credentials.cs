/*
 * Holds connection settings in public fields with defaults and persists them as a document in
 * djcred.json in the user's home directory. ReadCredentials fills the fields from that file,
 * WriteCredentials saves them, and SetProject changes the project and then saves. Both file
 * methods swallow every exception and report failure only by returning false.
 */
using MongoDB.Bson;
using System;
using System.Xml.Serialization;

namespace MelvaVex
{
    public class Credentials
    {
        public bool ReadCredentials() {
            try {
                // Unix and macOS use HOME, other platforms join HOMEDRIVE and HOMEPATH, for
                // example "C:" plus "\Users\x".
                var home = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
              ? Environment.GetEnvironmentVariable("HOME")
              : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

                var content = System.IO.File.ReadAllText($"{home}{System.IO.Path.DirectorySeparatorChar}djcred.json");
                var jObject = global::BCommon.BMongoTools.Serialize(content);

                // Fields are assigned one at a time, so an exception on a later key leaves earlier
                // fields already overwritten.
                company = jObject["company"].AsString;
                username = jObject["username"].AsString;
                url = jObject["url"].AsString;
                project = global::BCommon.BMongoTools.GetString(jObject, "project");
                // AsInt32 throws unless the stored port is a 32-bit integer, which makes the whole
                // read return false.
                port = jObject["port"].AsInt32;
                return true;
            }
            catch {//do nothing:
            }
            return false;
        }

        public bool WriteCredentials()
        {
            try {
                var jObj = new BsonDocument();
                jObj["company"] = company;
                jObj["username"] = username;
                jObj["url"] = url;
                jObj["project"] = project;
                jObj["port"] = port;
                var home = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
                    ? Environment.GetEnvironmentVariable("HOME")
                    : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

                var path = $"{home}{System.IO.Path.DirectorySeparatorChar}djcred.json";
                // File.Delete does not throw when the file is absent, so a first save still
                // succeeds.
                System.IO.File.Delete(path);
                System.IO.File.WriteAllText(path, jObj.ToString());
                return true;
            } catch { 
                //do nothing:
            }
            return false;
        }

        internal void SetProject(string proj)
        {
            project = proj;
            // The save result is ignored, so the project field changes even if writing fails.
            WriteCredentials();
        }

        public string company = "lorritorsoftware";
        public string username = "";
        public string url = "127.0.0.1";
        public string project = "";
        public int port = 5555;
    }
}
