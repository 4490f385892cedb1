/*
 * Logs the client in and keeps its access token current. Execute either gets a token through
 * ReAcquireToken and sends it in a SystemLogin request, or sends company, username and password
 * directly. It then copies versions, features and configuration switches from the reply into
 * static state. Token renewal first gets an identity token, then exchanges it at the access server
 * for an access token and realm details stored in UserProfile. The static credentials set by the
 * constructor are reused by later renewals. ParseToken decodes a token using a realm's published
 * RSA key.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using MongoDB.Bson;
using GallaRio.Comms;
using BCommon;
using JWT.Serializers;
using JWT;
using JWT.Builder;
using JWT.Algorithms;
using System.Security.Cryptography;
using System.Reflection;
using System.Windows.Input;
using MelvaVex.Proxy;
using System.Threading;
using System.Text;

namespace MelvaVex.Proxy
{

    class ASystemLogin : ABase
    {
        /// <summary>
        /// Feature codes listed by the server at login; the whole list is replaced on each login
        /// reply that carries details.
        /// </summary>
        public static List<long> features = new List<long>();
        /// <summary>
        /// Configuration document from the last login reply that contained one; its switches are
        /// copied into UISystem.
        /// </summary>
        public static BsonDocument configuration = new BsonDocument();
        public static int ThisFeatureVersion = 110;
        public static int ThisMinVersion = 110;

        public static string configEndpoint = "https://auth.provider.example/realms/";


        /// <summary>
        /// Held while a renewal runs, so concurrent callers of ReAcquireToken do not renew at the
        /// same time.
        /// </summary>
        public static Mutex ReAcquireTokenMutex = new Mutex();

        /// <summary>
        /// Generated once per process and sent as id on each access-server login URL, so every
        /// renewal from this running client carries the same identifier.
        /// </summary>
        public static string explorerId = ObjectId.GenerateNewId().ToString();

        /// <summary>
        /// Filled by ParseToken with the realm name, its base64 public key text and the RSA
        /// provider built from that key.
        /// </summary>
        public class RealmKey
        {
            public string realm;
            public string key;
            public RSACryptoServiceProvider rsa;
        }


        /// <summary>
        /// Encrypts text with AES. One PBKDF2 stream over the key string and a fixed salt gives the
        /// 32-byte key and then the 16-byte IV, in that order. The same text and key therefore
        /// always give the same output. The text is encoded as UTF-16 and the cipher bytes are
        /// returned as base64.
        /// </summary>
        public static string Encrypt(string clearText, string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER")
        {
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);

            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                        // Closing the crypto stream writes the final padded block into the memory
                        // stream before ToArray reads it.
                        cryptoStream.Close();
                    }

                    clearText = Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            return clearText;
        }

        /// <summary>
        /// Fetches the realm document at configEndpoint plus the realm name and returns its
        /// public_key string. It returns null on any network failure, parse failure or missing
        /// field.
        /// </summary>
        public static string GetRealmKey(string realm)
        {
            try
            {
                // Get an config from the provided realm
                string url = configEndpoint + realm;
                string httpMethod = "GET";

                // Create the request...
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/json";
                request.Method = httpMethod;

                // Grab the response...
                HttpWebResponse response = null;
                string responseText = null;

                try
                {
                    response = (HttpWebResponse)request.GetResponse();

                    using (var _responseStream = response.GetResponseStream())
                    {
                        if (_responseStream != null)
                        {
                            using (var reader = new StreamReader(_responseStream))
                            {
                                responseText = reader.ReadToEnd();

                                var conObject = BMongoTools.Serialize(responseText);

                                return conObject["public_key"].AsString;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    responseText = "{\"errorMessages\":[\"" + ex.Message.ToString() + "\"],\"errors\":{}}";

                    if (realm == null)
                        realm = "NULL";
                }
                finally
                {
                    // This runs also after the early return above, so the response is disposed on
                    // every path that created one.
                    if (response != null)
                        response.Dispose();
                }
            }
            catch { }
            return null;
        }


        /// <summary>
        /// Loads the realm key into rk, then decodes token with a JwtBuilder set to RS256 with that
        /// key and returns the payload as BSON. rk must not be null. When the key fetch fails, rk
        /// keeps whatever rsa it already held, and decoding uses that.
        /// </summary>
        public static BsonDocument ParseToken(string token, ref string error,string realm, ref RealmKey rk)
        {
            try
            {
                string rkresp = GetRealmKey(realm);
                if (rkresp != null)
                {
                    RSACryptoServiceProvider cryptoServiceProvider = null;
                    // The realm key is base64 public-key info. BouncyCastle parses it, and the
                    // modulus and exponent are copied as unsigned big-endian bytes into .NET RSA
                    // parameters.
                    Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters publicKey = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(rkresp));
                    System.Security.Cryptography.RSAParameters rSAKeyInfo = new RSAParameters
                    {
                        Modulus = publicKey.Modulus.ToByteArrayUnsigned(),
                        Exponent = publicKey.Exponent.ToByteArrayUnsigned()
                    };

                    cryptoServiceProvider = new RSACryptoServiceProvider();
                    cryptoServiceProvider.ImportParameters(rSAKeyInfo);

                    rk.realm = realm;
                    rk.key = rkresp;
                    rk.rsa = cryptoServiceProvider;
                }
            }
            catch { }

            try
            {
                IJsonSerializer jsonSerializer = new JsonNetSerializer();
                IDateTimeProvider utcDateTimeProvider = new UtcDateTimeProvider();
                IJwtValidator jwtValidator = new JwtValidator(jsonSerializer, utcDateTimeProvider);
                IBase64UrlEncoder base64Encoder = new JwtBase64UrlEncoder();
                IJwtAlgorithm rs256Alg = new RS256Algorithm(rk.rsa);
                IJwtDecoder decoder = new JwtDecoder(jsonSerializer, jwtValidator, base64Encoder, rs256Alg);

                JwtBuilder jwtBuilder = new JwtBuilder();

                jwtBuilder.WithAlgorithm(rs256Alg);

                // error is cleared only when Decode returns; the decoded JSON payload is then
                // converted to a BSON document.
                string xtoken = jwtBuilder.Decode(token);
                error = "";

                BsonDocument response = BMongoTools.Serialize(xtoken);

			    return response;

             }
            catch (Exception ex)
            {
                error = "Authentication Failed: " + ex.Message;
            }

            // This line is reached only after decoding threw, and this message is the one the
            // caller receives along with null.
            error = "Authentication Failed: No Realms Accepted Connection";

            return null;
        }



        /// <summary>
        /// Clears the last login error, then waits up to 20 seconds for the renewal mutex before
        /// calling the worker. If the wait times out the worker still runs. The mutex is released
        /// only when it was obtained, because releasing an unowned mutex throws.
        /// </summary>
        public static bool ReAcquireToken(bool loggingIn)
        {
            LoginSimple.logInError = "";
            bool gotMutex = false;
            try
            {
                gotMutex = ReAcquireTokenMutex.WaitOne(20 * 1000);
                return _ReAcquireToken(loggingIn);
            }
            finally
            {
                if (gotMutex)
                    ReAcquireTokenMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Renews the token in two steps: it gets an identity token for the stored company,
        /// username and password, then exchanges it at the access server for an access token and
        /// realm details. It returns true only after UserProfile is filled. Every failure is logged
        /// and returns false.
        /// </summary>
        public static bool _ReAcquireToken(bool loggingIn)
        {
            try
            {

                BsonDocument conObject;

                // When this local JSON file exists, its content is used as the identity-token
                // reply; otherwise the token service is called with the stored credentials.
                if (File.Exists("d:/lorritor/ProtocolX/jResp.json"))
                {
                    conObject = BMongoTools.Serialize(File.ReadAllText("d:/lorritor/ProtocolX/jResp.json"));
                }
                else
                {
                    conObject = BSCon.GetOktaToken(company, username, password);
                }

                if (conObject != null)
                {
                    // A reply without id_token throws here and is caught by the outermost handler,
                    // which returns false.
                    UserProfile.OKTAToken = conObject["id_token"].AsString;

                    try
                    {
                        HttpWebRequest request = null;

                        // The web request is built only when no saved access-server reply file
                        // exists; otherwise request stays null and is never used.
                        if (!File.Exists("d:/lorritor/ProtocolX/bsResp.json"))
                        {
                            string url = BSCon.idpAccess.accessServerUrlRoot + "/login?realm=" + BSCon.Translated(company);
                            var ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            // The assembly version and explorerId are appended as query
                            // parameters, and detail=login is added only when called as part of a
                            // login.
                            url += "&version=" + ver+"&id="+explorerId;
                            if(loggingIn)
                            {
                                url += "&detail=login";
                            }

                            request = (HttpWebRequest)WebRequest.Create(url);
                            request.Method = "GET";
                            // The identity token goes out as a bearer token to authorise the
                            // exchange.
                            request.Headers.Add("Authorization", "Bearer " + UserProfile.OKTAToken);

                            LoginSimple.Log("endpoint:");
                            LoginSimple.Log(url);
                        }

                            string bsJSON = null;
                        BsonDocument bsResp = null;
                        try
                        {
                            if (File.Exists("d:/lorritor/ProtocolX/bsResp.json"))
                            {
                                bsJSON = File.ReadAllText("d:/lorritor/ProtocolX/bsResp.json");
                            }
                            else
                            {
                                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                                using (var responseStream = response.GetResponseStream())
                                {
                                    if (responseStream != null)
                                    {
                                        using (var reader = new StreamReader(responseStream))
                                        {
                                            // Assuming the response is valid, read the request token and return it...
                                            bsJSON = reader.ReadToEnd();
                                        }
                                    }
                                }
                            }

                            LoginSimple.Log("response:");
                            // A reply containing accessToken is logged only as a marker, so the
                            // token text does not reach the log.
                            LoginSimple.Log(bsJSON != null && bsJSON.Contains("accessToken") ? "[token response]" : bsJSON);

                            // An empty reply skips parsing and falls through to the final return
                            // false.
                            if (bsJSON != "")
                            {
                                bsResp = BMongoTools.Serialize(bsJSON);

                                // Token lifetime comes from the identity-token reply; the access
                                // token, role and engine URL come from the access-server reply. A
                                // missing accessToken, realmRole, realmInfo or engineUrl throws,
                                // which returns false.
                                UserProfile.tokenExpirySeconds = BMongoTools.GetAsInt(conObject, "expires_in");
                                UserProfile.userName = username;
                                UserProfile.companyName = BSCon.Translated(company);
                                UserProfile.authToken = bsResp["accessToken"].AsString;
                                UserProfile.realmRole = bsResp["realmRole"].AsString;

                                BsonDocument realmInfo = bsResp["realmInfo"].AsBsonDocument;
                                UserProfile.url = realmInfo["engineUrl"].AsString;

                                try
                                {
                                    // For the dj-localhost company the engine URL may be read from
                                    // a local file. On an STA thread this happens when the
                                    // override flag is already set or Enter is held, and it then
                                    // sets the flag. On other threads it happens only when the
                                    // flag is already set.
                                    if (UserProfile.companyName == "dj-localhost")
                                    {
                                        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                                        {
                                            if (File.Exists("d:/locallocalhost.txt") && (MainWindow.localHostOverride || Keyboard.IsKeyDown(Key.Enter)))
                                            {
                                                MainWindow.localHostRead = File.ReadAllText("d:/locallocalhost.txt");
                                                UserProfile.url = MainWindow.localHostRead;
                                                MainWindow.localHostOverride = true;
                                            }
                                        }
                                        else if (File.Exists("d:/locallocalhost.txt") && MainWindow.localHostOverride)
                                        {
                                            MainWindow.localHostRead = File.ReadAllText("d:/locallocalhost.txt");
                                            UserProfile.url = MainWindow.localHostRead;
                                            MainWindow.localHostOverride = true;
                                        }
                                    }
                                }
                                catch { }

                                try
                                {
                                    // This second file is applied last, so when present it takes
                                    // precedence over both the realm URL and the override above.
                                    if (UserProfile.companyName == "dj-localhost")
                                    {
                                        if (File.Exists("c:/localhost.txt"))
                                        {
                                            UserProfile.url = File.ReadAllText("c:/localhost.txt");
                                            MainWindow.localHostOverride = true;
                                        }
                                    }
                                }
                                catch { }


                                UserProfile.isOKTA = true;

                                UserProfile.discoveryURL = realmInfo["webappUrl"].AsString;

                                // A test_discovery.url file in the home folder replaces the
                                // discovery URL, trimmed of surrounding whitespace.
                                if(File.Exists(BTools.GetHomeFolder()+ "test_discovery.url"))
                                {
                                    UserProfile.discoveryURL = File.ReadAllText(BTools.GetHomeFolder()+ "test_discovery.url").Trim();
                                }

                                UserProfile.defaultProject = BMongoTools.GetString(realmInfo, "defaultProject");
                                UserProfile.defaultPaletteId = BMongoTools.GetString(realmInfo, "defaultPaletteId");

                                // Set only on success, recording when the current token was
                                // obtained.
                                UserProfile.lastTokenAcquisition = DateTime.Now;

                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logs the failure and, if the access-server reply was parsed, its
                            // error field. bsResp is still null when parsing never happened, and
                            // that failed read is swallowed.
                            LoginSimple.Log("EXCEPTION1-" + ex.Message);
                            try
                            {
                                LoginSimple.Log(bsResp["error"].AsString);
                            }
                            catch { }

                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoginSimple.Log("EXCEPTION2-" + ex.Message);

                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                LoginSimple.Log("EXCEPTION3-" + ex.Message);

                return false;
            }
        }


        /// <summary>
        /// Details document from the last login reply; stays null when the reply lacks one.
        /// </summary>
        public BsonDocument details;

        /// <summary>
        /// Stores the credentials in static fields, so each new login replaces the ones that every
        /// later token renewal uses.
        /// </summary>
        public ASystemLogin(string c, string u, string p)
        {
            username = u;
            password = p;
            company = c;
        }

        static public string username;
        static public string password;
        static public string company;

        /// <summary>
        /// Server-reported versions, defaulting to 100 when the login reply omits them.
        /// </summary>
        public static int featureVersion;
        public static int minVersion;

        /// <summary>
        /// Clears the current auth token and utid, then logs in with one of two request forms.
        /// success is set whenever the post succeeds, even if the reply has no details. A failed
        /// renewal returns early with success false.
        /// </summary>
        public override ABase Execute()
        {
            UserProfile.authToken = "";
            UserProfile.utid = "";

            LoginSimple.Log("using OKTA");

            try
            {
                // With a key server or the simple login, the token path is used and only the
                // access token is sent; otherwise the raw credentials are posted.
                if (Login.IsUsingKeyServer() || Login.usingComplexLogin == false)
                {
                    if (ReAcquireToken(true) == false)
                    {
                        success = false;
                        return this;
                    }

                    request = new BsonDocument { 
                 { "method", "SystemLogin" },
                { "authToken", UserProfile.authToken }
              };
                }
                else
                {
                    request = new BsonDocument {
                { "method", "SystemLogin" },
                { "company", company },
                { "username", username },
                { "password", password }
             };
                }
                try
                {
                    if (PostToServer())
                    {
                        if (response != null)
                        {
                            if (response.Contains("details") && response["details"].IsBsonDocument)
                            {
                                details = response["details"].AsBsonDocument;
                                // The values below change only when the reply carries a details
                                // document. The configuration switches further need a
                                // configuration document.
                                featureVersion = BMongoTools.GetIntegerOrDefault(response, "featureVersion", 100);
                                minVersion = BMongoTools.GetIntegerOrDefault(response, "minVersion", 100);
                                features = BMongoTools.BsonLongArrayToList(response, "features");
                                UISystem.scriptStorageOperatingMode = BMongoTools.GetString(response, "scriptStorageOperatingMode");

                                if (response.Contains("configuration") && response["configuration"].IsBsonDocument)
                                {
                                    configuration = response["configuration"].AsBsonDocument;
                                    UISystem.allowVariables = BMongoTools.GetBooleanOrFalse(configuration, "allowVariables");
                                    UISystem.allowDataSetSegments = BMongoTools.GetBooleanOrFalse(configuration, "allowDataSetSegments");
                                    UISystem.hotModels = BMongoTools.GetBooleanOrFalse(configuration, "hotModels");
                                    UISystem.allowDataModelReports = BMongoTools.GetBooleanOrFalse(configuration, "allowDataModelReports");
                                    UISystem.currentVersion = BMongoTools.GetString(configuration, "currentVersion");
                                }

                                UISystem.autoOpen = BMongoTools.GetString(response, "autoOpen");
                            }
                        }

                        success = true;
                    }
                }
                finally
                {
                    // The request is logged whether or not the post succeeded. It is deep-copied
                    // first and password and authToken are masked, so the request itself is left
                    // unchanged.
                    try
                    {
                        LoginSimple.Log("login request:");
                        BsonDocument loggedRequest = request.DeepClone().AsBsonDocument;
                        if (loggedRequest.Contains("password"))
                            loggedRequest["password"] = "***";
                        if (loggedRequest.Contains("authToken"))
                            loggedRequest["authToken"] = "***";
                        LoginSimple.Log(loggedRequest.ToString());
                    }
                    catch { }
                }
            }
            catch { }


            return this;
        }
    }
}
