/*
 * Provisions an API key that lets one service authenticate to the user service, or records whether
 * insecure access is allowed. Main parses the command-line arguments, then either writes the
 * insecure-access flag or generates a random secret. The secret's SHA-512 hash goes under
 * "Security" in the user-service JSON config, and the plain secret goes to a client config. That
 * client config is either an Apache include file or a service-descriptor JSON file.
 * UpdateConfigFile merges a single property into an existing JSON file, so other settings in it
 * are kept.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.AuthConfig
{
    public static class SecretGenerator
    {
        public static string GenerateSecret()
        {
            // 42 is a multiple of 3, so Base64 yields exactly 56 characters with no '=' padding.
            var randomData = new byte[42];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomData);
            }

            // The result is a standard Base64 string that may contain '+' and '/', which UrlEncode
            // then replaces.
            var secret = Convert.ToBase64String(randomData);

            return UrlEncode(secret);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static string HashSecret(string secret)
        {
            // The secret is hashed as UTF-8 text, which is the URL-safe string, not the original
            // random bytes.
            var secretBytes = Encoding.UTF8.GetBytes(secret);

            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA512.Create())
            {
                hash = sha.ComputeHash(secretBytes);
            }

            // SHA-512 gives 64 bytes. BitConverter renders them as dash-separated hex pairs, so
            // removing the dashes and lowercasing leaves 128 lowercase hex characters.
            return BitConverter.ToString(hash)
                .Replace("-", string.Empty)
                .ToLower();
        }

        // See WEB-25645.
        // Specifically "A-Z, a-z, 0-9, _, .,!, ~,*,',(, and )"
        // But even these characters may still be problematic.
        // This excludes '+', '=', '/' used in Base64 encoding.
        // '/' is specifically problematic as it is used to separate URL components.
        // A more sophisticated implementation could use a custom Base64 alphabet, but this is difficult with the .NET APIs.
        private static string UrlEncode(string randomString)
        {
            // 42 bytes in should be 56 characters out
            return randomString
                                .Substring(0, 56)
                                .TrimEnd('=')
                                .Replace('+', '-')
                                .Replace('/', '_');
        }
    }

    public class AuthConfigProgram
    {
        /// <summary>
        /// The Apache snippet defines a variable holding the secret and then passes that variable
        /// to the NIUserserviceWhitelistedSecret directive. The two lines are joined with CRLF.
        /// </summary>
        private const string WebserverConfigTemplate = "Define NI_USERSERVICE_WHITELISTED_SECRET <ni_userservices_whitelited_secret>\r\n" +
                                                       "NIUserserviceWhitelistedSecret ${NI_USERSERVICE_WHITELISTED_SECRET}";
        /// <summary>
        /// When this --config-type value is given, Main takes the insecure-access branch instead of
        /// generating keys.
        /// </summary>
        private const string InsecureAccessConfigType = "insecure-access";
        private const string UserServicesName = "Security";
        private const string AllowInsecureAccessConfigName = "AllowInsecureAccess";

        /// <summary>
        /// ParseArgs exits the process on invalid arguments, so either handler runs only with a
        /// non-blank service name and user-service path.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        static void Main(string[] args)
        {
            string userServiceConfigPath, clientConfigPath, configType, configValue, serviceName;
            ParseArgs(args, out userServiceConfigPath, out clientConfigPath, out configType, out configValue, out serviceName);
            if (configType == InsecureAccessConfigType)
            {
                HandleAllowInsecureAccess(userServiceConfigPath, configValue);
            }
            else
            {
                HandleSecurityKeys(userServiceConfigPath, clientConfigPath, configType, serviceName);
            }
        }

        private static void HandleAllowInsecureAccess(string userServiceConfigPath, string configValue)
        {
            // The flag is written only when the user-service config does not exist yet. The new
            // file therefore contains only {"Security": {"AllowInsecureAccess": value}}, with the
            // value stored as a string.
            if (!File.Exists(userServiceConfigPath))
            {
                UpdateConfigFile(userServiceConfigPath, UserServicesName, AllowInsecureAccessConfigName, configValue);
            }
            // Do not overwrite any existing value.
        }

        private static void HandleSecurityKeys(string userServiceConfigPath, string clientConfigPath, string configType, string serviceName)
        {
            var secret = SecretGenerator.GenerateSecret();
            var hash = SecretGenerator.HashSecret(secret);
            // The user-service side keeps only the hash, while the plain secret goes to the client
            // config. A fresh secret is generated on every run, which replaces any earlier hash
            // for this service name.
            SaveHash(userServiceConfigPath, hash, serviceName);
            SaveSecret(clientConfigPath, secret, configType, serviceName);
        }

        private static void SaveHash(string path, string hash, string serviceName)
        {
            // For service name "Foo" the key is "WhiteListedApiKeyHash.Foo", which is stored under
            // the "Security" object.
            var hashName = string.Join(".", "WhiteListedApiKeyHash", serviceName);
            UpdateConfigFile(path, UserServicesName, hashName, hash);
        }

        private static void SaveSecret(string path, string secret, string configType, string serviceName)
        {
            if (configType == "apache")
            {
                // CreateText truncates any existing file, so the Apache snippet fully replaces the
                // earlier contents.
                using (var file = File.CreateText(path))
                {
                    file.Write(WebserverConfigTemplate.Replace("<ni_userservices_whitelited_secret>", secret));
                }
            }
            else if (configType == "service-descriptor")
            {
                // Here the secret is merged into the client JSON under an object named after the
                // service, keyed "WhitelistedApiKey".
                UpdateConfigFile(path, serviceName, "WhitelistedApiKey", secret);
            }
        }

        private static void UpdateConfigFile(string path, string serviceName, string configName, string value)
        {
            // OpenOrCreate with ReadWrite lets the same handle read the existing JSON and then
            // rewrite it in place.
            using (var fs = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                // See if file already has some config and if so then just update the value that we want to update,
                // rather than overriding the entire file.
                var json = new JObject(
                    new JProperty(serviceName,
                        new JObject(
                            new JProperty(configName, value))));
                // An empty or newly created file keeps the default single-property object built
                // above. Otherwise the parsed file is used instead, and only the one property is
                // added or replaced.
                if (fs.Length > 0)
                {
                    // The root token is cast to JObject, so the file is expected to hold a JSON
                    // object at the top level.
                    json = (JObject)JToken.ReadFrom(new JsonTextReader(new StreamReader(fs)));
                    if (json[serviceName] == null)
                    {
                        json[serviceName] = new JObject();
                    }

                    // The value is assigned as a string token, overwriting any previous value
                    // under this name.
                    json[serviceName][configName] = value;
                }

                // Clear the file
                fs.SetLength(0);

                // Truncation has to come first because the new JSON may be shorter than the old
                // text, which would otherwise leave stale bytes after it.
                using (var sw = new StreamWriter(fs))
                using (var jtw = new JsonTextWriter(sw) { Formatting = Formatting.Indented })
                {
                    json.WriteTo(jtw);
                    // Both writers are flushed before disposal so that all buffered JSON reaches
                    // the FileStream.
                    sw.Flush();
                    jtw.Flush();
                }
            }
        }

        private static void ParseArgs(string[] args, out string userServiceConfigPath, out string clientConfigPath, out string configType, out string configValue,  out string serviceName)
        {
            userServiceConfigPath = String.Empty;
            clientConfigPath = String.Empty;
            // Only the config type has a non-empty default. Every other value must come from an
            // argument or validation fails.
            configType = "service-descriptor";
            configValue = String.Empty;
            serviceName = String.Empty;

            foreach (var s in args)
            {
                if (s.StartsWith("--user-service-config=", StringComparison.Ordinal))
                {
                    // Split('=')[1] keeps only the text between the first and second '='. A path
                    // containing '=' is cut short, and "--client-config=" alone yields an empty
                    // string.
                    userServiceConfigPath = s.Split('=')[1];
                }
                else if (s.StartsWith("--client-config=", StringComparison.Ordinal))
                {
                    clientConfigPath = s.Split('=')[1];
                }
                else if (s.StartsWith("--config-type=", StringComparison.Ordinal))
                {
                    configType = s.Split('=')[1];
                }
                else if (s.StartsWith("--config-value=", StringComparison.Ordinal))
                {
                    configValue = s.Split('=')[1];
                }
                else if (s.StartsWith("--service-name=", StringComparison.Ordinal))
                {
                    serviceName = s.Split('=')[1];
                }
                else
                {
                    // Unknown arguments are reported and skipped rather than treated as errors.
                    Console.WriteLine("ignoring unknown argument: {0}", s);
                }
            }

            // All checks run before exiting so that every missing argument is reported in a single
            // run.
            var hasArgumentErrors = false;
            if (string.IsNullOrWhiteSpace(userServiceConfigPath))
            {
                Console.WriteLine("Please provide --user-service-config <path>");
                hasArgumentErrors = true;
            }

            // A config value only satisfies this check for insecure-access; the key-saving
            // branch writes the key to clientConfigPath.
            if (string.IsNullOrWhiteSpace(clientConfigPath) && (string.IsNullOrWhiteSpace(configValue) || configType != InsecureAccessConfigType))
            {
                Console.WriteLine("Please provide either --client-config <path> OR --config-value <value>");
                hasArgumentErrors = true;
            }

            // Other values are rejected here, which is why SaveSecret only needs to handle
            // "apache" and "service-descriptor".
            if (configType != "apache" && configType != "service-descriptor" && configType != InsecureAccessConfigType)
            {
                Console.WriteLine("Please provide correct --config-type <value>. Allowed values are \"apache\" or \"" + InsecureAccessConfigType + "\" or \"service-descriptor\" (default)");
                hasArgumentErrors = true;
            }

            if (string.IsNullOrWhiteSpace(serviceName))
            {
                Console.WriteLine("Please provide --service-name <value>");
                hasArgumentErrors = true;
            }

            // Exit code 1 ends the process, so Main never sees invalid arguments.
            if (hasArgumentErrors)
            {
                Environment.Exit(1);
            }
        }
    }
}
