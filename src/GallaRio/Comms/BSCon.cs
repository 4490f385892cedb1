/*
 * Looks up per-company login endpoints from an access server and uses them to request a
 * password-grant token, keeping the results in static fields that later calls read.
 * GetAccessServerInfo splits the client string into a group, fetches the endpoint document and
 * leaves the split parts in lastLoginGroup. GetOktaToken calls it first, copies the endpoint
 * fields into idpAccess and posts the credentials to the token URL. Translated reads
 * lastLoginGroup afterwards, so it only yields a value once a lookup has run. The discovery
 * helpers build browser paths from the signed-in profile and the active project, and failures are
 * logged and reported as null.
 */
using BCommon;
using MelvaVex;
using MongoDB.Bson;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace GallaRio.Comms
{
    class BSCon
    {
        /// <summary>
        /// Endpoint settings for the identity provider and the access server, filled field by field
        /// from the lookup response by GetOktaToken; each one starts as an empty string.
        /// </summary>
        public class ACCESS
        {
            public string idpType = "";
            public string idpUrlRoot = "";
            public string idpKeysPath = "";
            public string idpTokenPath = "";
            public string idpDesktopClientId = "";
            public string idpDesktopClientSecret = "";
            public string idpDesktopScope = "";
            public string idpWebappClientId = "";
            public string accessServerUrlRoot = "";
        }

        public static ACCESS idpAccess = new ACCESS();

        /// <summary>
        /// A null string maps to a null array rather than to an exception.
        /// </summary>
        internal static byte[] StringToBytes(string v)
        {
            if (v == null)
            {
                return null;
            }
            return Encoding.UTF8.GetBytes(v);
        }

        /// <summary>
        /// Decodes only the first rec bytes, so a receive buffer larger than the data can be passed
        /// as is.
        /// </summary>
        internal static string BytesToString(byte[] bytes, int rec)
        {
            return Encoding.UTF8.GetString(bytes, 0, rec);
        }

        /// <summary>
        /// Parts of the last client string split on '-', or null when it had neither two nor three
        /// parts; Translated reads it later.
        /// </summary>
        public static string[] lastLoginGroup = null;
        /// <summary>
        /// Set once the override file in the home folder has supplied the URL prefix; nothing here
        /// resets it.
        /// </summary>
        public static bool usingAlternateAccessServer = false;
        public static BsonArray GetAccessServerInfo(string client)
        {
            try
            {
                string url = "";
                string org = client;
                // Example: "abc-acme-eu" gives three parts, so the company is "acme" and the idp
                // is "abc"; "acme-eu" gives two parts, so the company is "acme".
                lastLoginGroup = client.Split('-');
                
                try
                {
                    // An override file in the home folder replaces the default URL prefix, and the
                    // company (and idp) are appended directly to its trimmed text. Any error while
                    // reading it is swallowed, and the default URL is used instead.
                    if (File.Exists(BTools.GetHomeFolder() + "test_access_server.url"))
                    {
                        string dd = File.ReadAllText(BTools.GetHomeFolder() + "test_access_server.url").Trim();
                        if (lastLoginGroup.Length == 3)
                        {
                            url = dd + lastLoginGroup[1] + "&idp=" + lastLoginGroup[0];
                        }
                        else if (lastLoginGroup.Length == 2)
                        {
                            url = dd + lastLoginGroup[0];
                        }
                        else
                        {
                            lastLoginGroup = null;
                            return null;
                        }

                        usingAlternateAccessServer = true;
                    }
                }
                catch
                {
                }

                // The url is still empty here only when no override file was used or reading it
                // failed.
                if (url == "")
                {
                    if (lastLoginGroup.Length == 3)
                    {
                        url = "https://access.example/api/0/endpoints?company=" + lastLoginGroup[1] + "&idp=" + lastLoginGroup[0];
                    }
                    else if (lastLoginGroup.Length == 2)
                    {
                        url = "https://access.example/api/0/endpoints?company=" + lastLoginGroup[0];
                    }
                    else
                    {
                        lastLoginGroup = null;
                        return null;
                    }
                }
                string method = "GET";

                LoginSimple.Log("endpoint:");
                LoginSimple.Log("org:" +org);
                LoginSimple.Log("url:" + url);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;

                HttpWebResponse response = null;
                string responseIm = null;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    using (Stream resStream = response.GetResponseStream())
                    {
                        if (resStream != null)
                        {
                            using (StreamReader readStream = new StreamReader(resStream))
                            {
                                responseIm = readStream.ReadToEnd();
                            }

                            LoginSimple.Log("response:");

                            try
                            {
                                // The body is parsed as a single document and wrapped in a
                                // one-element array, which is why GetOktaToken reads element 0.
                                BsonArray res2 = new BsonArray() { BMongoTools.Serialize(responseIm) };
                                if (res2 == null)
                                {
                                    res2 = BMongoTools.SerializeArray(responseIm);
                                }
                                return res2;
                            }
                            catch (Exception ex)
                            {
                                LoginSimple.Log("Exception " + ex.Message);
                                return null;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Network and HTTP errors are logged, and the method falls through to return
                    // null.
                    LoginSimple.Log("EXCEPTION-" + exc.Message);
                }
                finally
                {
                    response?.Dispose();
                }
            }
            catch (Exception exx)
            {
                LoginSimple.Log("EXCEPTION-" + exx.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds discoveryURL/companyName/project/preview/sep/report, with the project and report
        /// names passed through BTools.AsB64String.
        /// </summary>
        public static string GetDiscoveryURLForReport(string sep, string reportname)
        {
            return (UserProfile.discoveryURL + "/" + UserProfile.companyName + "/" + BTools.AsB64String(UISystem.activeproject) + "/preview/" + sep + "/" + BTools.AsB64String(reportname));

        }
        /// <summary>
        /// Same path as the preview URL, with "edit" in place of "preview".
        /// </summary>
        public static string GetDiscoveryURLForUnopenedReport(string sep, string reportname)
        {
            return (UserProfile.discoveryURL + "/" + UserProfile.companyName + "/" + BTools.AsB64String(UISystem.activeproject) + "/edit/" + sep + "/" + BTools.AsB64String(reportname));

        }

        /// <summary>
        /// Stops at the project segment, with no mode or report part.
        /// </summary>
        public static string GetDiscoveryURLForProject()
        {
            return (UserProfile.discoveryURL + "/" + UserProfile.companyName + "/" + BTools.AsB64String(UISystem.activeproject));

        }

        /// <summary>
        /// A null from GetAccessServerInfo, or a missing or non-string field in its document,
        /// throws before any request is made and ends in the outer catch with a null result. On
        /// success it returns the parsed token response.
        /// </summary>
        public static BsonDocument GetOktaToken(string client, string u, string p)
        {
            try
            {
                BsonDocument ac = GetAccessServerInfo(client)[0] as BsonDocument;

                idpAccess.idpType = ac["idpType"].AsString;
                idpAccess.idpUrlRoot = ac["idpUrlRoot"].AsString;
                idpAccess.idpKeysPath = ac["idpKeysPath"].AsString;
                idpAccess.idpTokenPath = ac["idpTokenPath"].AsString;
                idpAccess.idpDesktopClientId = ac["idpDesktopClientId"].AsString;
                idpAccess.idpDesktopClientSecret = ac["idpDesktopClientSecret"].AsString;
                idpAccess.idpDesktopScope = ac["idpDesktopScope"].AsString;
                idpAccess.idpWebappClientId = ac["idpWebappClientId"].AsString;
                idpAccess.accessServerUrlRoot = ac["accessServerUrlRoot"].AsString;

                string client_id = idpAccess.idpDesktopClientId;
                string url = idpAccess.idpUrlRoot + "/" + idpAccess.idpTokenPath;
                string grant_type = "password";
                string client_secret = idpAccess.idpDesktopClientSecret;
                string scopes = idpAccess.idpDesktopScope;


                string method = "POST";
                // Form-encoded body for a password grant; each value is URL-encoded, so an '&' or
                // '=' inside a password cannot break the field layout.
                string request_ = "client_id=" + HttpUtility.UrlEncode(client_id) +
                    "&username=" + HttpUtility.UrlEncode(u) +
                    "&password=" + HttpUtility.UrlEncode(p) +
                    "&grant_type=" + HttpUtility.UrlEncode(grant_type) +
                    "&scope=" + HttpUtility.UrlEncode(scopes) +
                    "&client_secret=" + HttpUtility.UrlEncode(client_secret);

                // The same body with the password and client secret replaced by asterisks, built
                // only for the log so that these two values stay out of it.
                string request_masked = "client_id=" + HttpUtility.UrlEncode(client_id) +
                    "&username=" + HttpUtility.UrlEncode(u) +
                    "&password=" + HttpUtility.UrlEncode("********") +
                    "&grant_type=" + HttpUtility.UrlEncode(grant_type) +
                    "&scope=" + HttpUtility.UrlEncode(scopes) +
                    "&client_secret=" + HttpUtility.UrlEncode("********");

                LoginSimple.Log("request endpoint:");
                LoginSimple.Log(url);
                LoginSimple.Log("request body:");
                LoginSimple.Log(request_masked);


                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = method;

                request.ContentLength = request_.Length;
                // The body is written and the stream closed before GetResponse, so the full form
                // is sent with the POST.
                using (StreamWriter swr = new StreamWriter(request.GetRequestStream()))
                {
                    swr.Write(request_);
                    swr.Close();
                }

                HttpWebResponse response = null;
                string responseIm = null;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    using (Stream resStream = response.GetResponseStream())
                    {
                        if (resStream != null)
                        {
                            using (StreamReader readStream = new StreamReader(resStream))
                            {
                                responseIm = readStream.ReadToEnd();
                            }

                            LoginSimple.Log("response:");

                            return BMongoTools.Serialize(responseIm);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any failure of the token request, including an HTTP error status, is
                    // reported to the login code as bad credentials, and the method then returns
                    // null.
                    LoginSimple.logInError = "Bad Credentials";
                    LoginSimple.Log("EXCEPTION-" + exc.Message);
                    responseIm = "{\"errorMessages\":[\"" + exc.Message + "\"],\"errors\":{}}";
                }
                finally
                {
                    response?.Dispose();
                }
            }
            catch (Exception exx)
            {
                LoginSimple.Log("EXCEPTION-" + exx.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the group from the last lookup. With three parts the first is dropped
        /// ("abc-acme-eu" becomes "acme-eu"), two parts are rejoined unchanged, and anything else,
        /// including no lookup yet, gives an empty string.
        /// </summary>
        internal static string Translated(string company)
        {
            try
            {
                if (lastLoginGroup != null)
                {
                    if (lastLoginGroup.Length == 2)
                    {
                        return (lastLoginGroup[0] + "-" + lastLoginGroup[1]);
                    }
                    else if (lastLoginGroup.Length == 3)
                    {
                        return (lastLoginGroup[1] + "-" + lastLoginGroup[2]);
                    }
                }
            } catch
            {
            }

            return "";
        }
    }
}
