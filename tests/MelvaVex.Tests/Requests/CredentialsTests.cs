using System;
using System.IO;
using MelvaVex;
using Xunit;

namespace MelvaVex.Tests.Requests
{
    /// <summary>
    /// Credentials keep the last sign-in in djcred.json in the home folder; each test points HOME
    /// at a folder of its own.
    /// </summary>
    [Collection("Home folder")]
    public class CredentialsTests : IDisposable
    {
        readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
        readonly string home = Path.Combine(Path.GetTempPath(), "melvavex-cred-" + Guid.NewGuid().ToString("N"));

        public CredentialsTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(home, true);
        }

        [Fact]
        public void WrittenCredentialsAreReadBack()
        {
            var c = new Credentials { company = "acme", username = "ann", url = "server.test", port = 8080 };
            c.SetProject("sales");

            var read = new Credentials();
            Assert.True(read.ReadCredentials());
            Assert.Equal("acme", read.company);
            Assert.Equal("ann", read.username);
            Assert.Equal("server.test", read.url);
            Assert.Equal("sales", read.project);
            Assert.Equal(8080, read.port);
        }

        [Fact]
        public void MissingProjectIsReadAsEmptyButMissingPortFails()
        {
            File.WriteAllText(Path.Combine(home, "djcred.json"), "{ \"company\" : \"acme\", \"username\" : \"ann\", \"url\" : \"h\", \"port\" : 7 }");
            var c = new Credentials();
            c.project = null;
            Assert.True(c.ReadCredentials());
            // GetString gives "" for a missing key, as its callers' emptiness checks expect.
            Assert.Equal("", c.project);

            File.WriteAllText(Path.Combine(home, "djcred.json"), "{ \"company\" : \"other\", \"username\" : \"bob\", \"url\" : \"h2\", \"project\" : \"p\" }");
            var d = new Credentials();
            Assert.False(d.ReadCredentials());
            // Fields read before the failing key keep their new values.
            Assert.Equal("other", d.company);
            Assert.Equal("p", d.project);
            Assert.Equal(5555, d.port);
        }
    }
}
