/*
 * Runs the RemoveOrphanedSites program in-process against a throwaway copy of a sample
 * applicationHost.config and checks its exit codes, its console text and whether the file changed.
 * Each test gets a fresh temporary root, which the ServerManager stub reads through
 * IIS_CONFIG_ROOT. AddServer places the sample file where that stub looks for a given server name.
 * Run calls the program's entry point, records what it wrote to stdout and stderr in the output
 * and error fields, and returns its exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace VelvoTro.Tools.RemoveOrphanedSites.Tests {
    public class ProgramTests : IDisposable {
        /// <summary>
        /// A random folder name under the temp path, so separate test instances never share
        /// configuration files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string output;
        string error;

        public ProgramTests() {
            Directory.CreateDirectory(root);
            // The ServerManager stub builds its path from this variable, so both the program and
            // the tests read the same files.
            Environment.SetEnvironmentVariable("IIS_CONFIG_ROOT", root);
        }

        public void Dispose() {
            Directory.Delete(root, true);
        }

        string AddServer(string name) {
            string path = Path.Combine(root, name, "applicationHost.config");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The sample configuration is expected beside the test binaries; the tests rely on it
            // holding the sites Default Web Site, OldShop (id 2, with /api and /admin) and Empty
            // (id 3).
            File.Copy(Path.Combine(AppContext.BaseDirectory, "applicationHost.config"), path);
            return path;
        }

        int Run(params string[] args) {
            StringWriter stdout = new StringWriter();
            StringWriter stderr = new StringWriter();
            Console.SetOut(stdout);
            Console.SetError(stderr);
            // Loads the program assembly by name and invokes its entry point with the argument
            // array as a single parameter; the cast expects Main to return int.
            int code = (int)Assembly.Load("RemoveOrphanedSites").EntryPoint.Invoke(null, new object[] { args });
            output = stdout.ToString();
            error = stderr.ToString();
            return code;
        }

        [Theory]
        [InlineData()]
        [InlineData("/site:all", "/bogus")]
        [InlineData("/site:")]
        public void ShowsHelpForMissingOrUnknownArguments(params string[] args) {
            Assert.Equal(1, Run(args));
            Assert.Contains("RemoveOrphanedSites.exe /site:sitename|all", error);
        }

        [Fact]
        public void ListsOneOrphanedSiteWithoutWriting() {
            string path = AddServer("localhost");
            string before = File.ReadAllText(path);
            Assert.Equal(0, Run("/site:OldShop"));
            Assert.Contains("0: Site 'OldShop' (siteid:2) is orphaned", output);
            Assert.Contains("    /api", output);
            Assert.Contains("    /admin", output);
            Assert.Contains("Scanned 1 sites, 1 orphaned, 0 removed", output);
            // Without /remove the file must stay byte-for-byte the same.
            Assert.Equal(before, File.ReadAllText(path));
        }

        [Fact]
        public void ListsAllOrphanedSitesNumberedInOrder() {
            AddServer("localhost");
            // The upper-case ALL checks that the keyword is matched without regard to case;
            // numbering starts at 0 and follows the order of the sites in the file.
            Assert.Equal(0, Run("/site:ALL"));
            Assert.Contains("0: Site 'OldShop' (siteid:2) is orphaned", output);
            Assert.Contains("1: Site 'Empty' (siteid:3) is orphaned", output);
            Assert.DoesNotContain("Default Web Site", output);
            Assert.Contains("Scanned 3 sites, 2 orphaned, 0 removed", output);
        }

        [Theory]
        [InlineData("/site:all", "Default Web Site")]
        [InlineData("/site:OldShop", "Default Web Site,Empty")]
        public void RemovesOrphanedSitesFromTheConfiguration(string site, string remaining) {
            string path = AddServer("localhost");
            // The upper-case /REMOVE checks that switches are matched without regard to case.
            Assert.Equal(0, Run(site, "/REMOVE"));
            // Descendants returns the remaining sites in file order, so the comparison also checks
            // that the survivors keep their order.
            string[] names = XDocument.Load(path).Descendants("site").Select(e => (string)e.Attribute("name")).ToArray();
            Assert.Equal(remaining.Split(','), names);
        }

        [Theory]
        [InlineData("web2", "/server:web2")]
        [InlineData("localhost", "/server:")]
        public void OpensTheNamedOrTheLocalServer(string server, string arg) {
            AddServer(server);
            Assert.Equal(0, Run(arg, "/site:OldShop"));
            Assert.Contains("Scanned 1 sites, 1 orphaned, 0 removed", output);
        }

        [Theory]
        [InlineData("Failed: Site was not found", "/site:nosuch", "/remove")]
        [InlineData("Failed: ", "/server:nosuch", "/site:all", "/remove")]
        public void FailsWithoutChangingTheConfiguration(string message, params string[] args) {
            string path = AddServer("localhost");
            string before = File.ReadAllText(path);
            Assert.Equal(2, Run(args));
            Assert.Contains(message, error);
            Assert.Equal(before, File.ReadAllText(path));
        }
    }
}
