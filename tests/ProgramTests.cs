/*
 * Runs the built program as a separate process against a fresh temporary directory and checks the
 * files it writes and the messages it prints. Each test passes command-line arguments through Run,
 * which asserts the exit code and returns standard output. The tests then parse the written JSON
 * or Apache text and compare the stored hash with SecretGenerator.HashSecret of the secret written
 * to the client side. SecretGenerator is also tested directly for its hash and key format.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.AuthConfig.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty directory
        /// under the system temp path.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Deletes recursively, because tests leave files such as user.json behind.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Existing sections and keys in the user config must survive, and an unknown argument is
        /// reported without failing the run.
        /// </summary>
        [Fact]
        public void ServiceDescriptorKeepsOtherConfigAndStoresHashOfClientKey()
        {
            var userConfig = Path.Combine(dir, "user.json");
            var clientConfig = Path.Combine(dir, "client.json");
            File.WriteAllText(userConfig, "{\"Other\":{\"A\":\"1\"},\"Security\":{\"Keep\":\"yes\"}}");

            var output = Run(0, "--user-service-config=" + userConfig, "--client-config=" + clientConfig, "--service-name=Foo", "--verbose");

            Assert.Contains("ignoring unknown argument: --verbose", output);
            var user = JObject.Parse(File.ReadAllText(userConfig));
            var secret = (string)JObject.Parse(File.ReadAllText(clientConfig))["Foo"]["WhitelistedApiKey"];
            Assert.Equal("1", (string)user["Other"]["A"]);
            Assert.Equal("yes", (string)user["Security"]["Keep"]);
            // The user config stores only the hash under a key suffixed with the service name,
            // while the client config holds the plain secret.
            Assert.Equal(SecretGenerator.HashSecret(secret), (string)user["Security"]["WhiteListedApiKeyHash.Foo"]);
        }

        [Fact]
        public void ApacheWritesDefineSnippetWithSecret()
        {
            var userConfig = Path.Combine(dir, "user.json");
            var clientConfig = Path.Combine(dir, "apache.conf");

            Run(0, "--user-service-config=" + userConfig, "--client-config=" + clientConfig, "--config-type=apache", "--service-name=Web");

            // Splitting on CRLF must give exactly two parts, so the snippet has two lines and no
            // trailing line break.
            var lines = File.ReadAllText(clientConfig).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("Define NI_USERSERVICE_WHITELISTED_SECRET ", lines[0]);
            Assert.Equal("NIUserserviceWhitelistedSecret ${NI_USERSERVICE_WHITELISTED_SECRET}", lines[1]);
            // The secret is whatever follows the Define prefix on the first line.
            var secret = lines[0].Substring("Define NI_USERSERVICE_WHITELISTED_SECRET ".Length);
            var user = JObject.Parse(File.ReadAllText(userConfig));
            Assert.Equal(SecretGenerator.HashSecret(secret), (string)user["Security"]["WhiteListedApiKeyHash.Web"]);
        }

        /// <summary>
        /// A second run with a different value must leave the file byte-for-byte unchanged, so the
        /// setting is written only when the file does not yet exist.
        /// </summary>
        [Fact]
        public void InsecureAccessIsWrittenOnlyToNewFile()
        {
            var userConfig = Path.Combine(dir, "user.json");

            Run(0, "--user-service-config=" + userConfig, "--config-type=insecure-access", "--config-value=true", "--service-name=Foo");
            var written = File.ReadAllText(userConfig);
            Run(0, "--user-service-config=" + userConfig, "--config-type=insecure-access", "--config-value=false", "--service-name=Foo");

            Assert.Equal("true", (string)JObject.Parse(written)["Security"]["AllowInsecureAccess"]);
            Assert.Equal(written, File.ReadAllText(userConfig));
        }

        [Fact]
        public void BadArgumentsAreReportedAndExitWithOne()
        {
            // With no arguments, all three messages appear together, so validation reports every
            // problem rather than stopping at the first.
            var output = Run(1);
            Assert.Contains("Please provide --user-service-config <path>", output);
            Assert.Contains("Please provide either --client-config <path> OR --config-value <value>", output);
            Assert.Contains("Please provide --service-name <value>", output);

            output = Run(1, "--user-service-config=" + Path.Combine(dir, "user.json"), "--client-config=" + Path.Combine(dir, "client.json"), "--config-type=nginx", "--service-name=Foo");
            Assert.Contains("Please provide correct --config-type <value>.", output);
            // A rejected run must not create any file.
            Assert.Empty(Directory.GetFiles(dir));

            output = Run(1, "--user-service-config=" + Path.Combine(dir, "user.json"), "--config-value=true", "--service-name=Foo");
            Assert.Contains("Please provide either --client-config <path> OR --config-value <value>", output);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void SecretGeneratorHashesAndMakesUrlSafeKeys()
        {
            // A fixed input with a fixed expected digest catches any change to the hash algorithm
            // or its hex casing.
            Assert.Equal(
                "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
                SecretGenerator.HashSecret("abc"));

            var secret = SecretGenerator.GenerateSecret();
            Assert.Equal(56, secret.Length);
            // A generated key must contain none of the characters that are not URL-safe, and two
            // calls must differ.
            Assert.True(secret.IndexOfAny(new[] { '+', '/', '=' }) < 0);
            Assert.NotEqual(secret, SecretGenerator.GenerateSecret());
        }

        private string Run(int expectedExitCode, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = dir };
            // The assembly that holds SecretGenerator is the program itself, so dotnet runs it
            // directly.
            start.ArgumentList.Add(typeof(SecretGenerator).Assembly.Location);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(expectedExitCode, process.ExitCode);
                return output;
            }
        }
    }
}
