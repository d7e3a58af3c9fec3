/*
 * Command-line tool that finds IIS sites with no root application ("/") and lists them, or removes
 * them when asked. Main parses the arguments, opens a ServerManager on the local or a named remote
 * server, and picks either one site or every site. It then passes them to ProcessSites, which
 * checks each site, prints the orphaned ones with their remaining application paths, and stages
 * removals. All removals are written back in one commit at the end. Exit code 1 means bad usage, 2
 * means an exception was caught, and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Web.Administration;

namespace VelvoTro.Tools.RemoveOrphanedSites {
    internal class Program {
        static void DisplayHelp() {
            Console.Error.WriteLine(@"RemoveOrphanedSites.exe /site:sitename|all [/server:hostname] [/remove]

  /site:    The name of the site to remove orphaned applications for (optional).
            Specify ""all"" to scan all sites.
  /remove:  Specify this to actually remove the applications (optional).
            Otherwise, no removal is performed.
  /server:  Specify server name to connect to (optional).
            Otherwise, local server is used.");
        }

        static int Main(string[] args) {
            try {
                Console.WriteLine(@"Remove IIS sites with orphaned applications
  by Alex Sample (toolauthor.example)

*** Visit www.iistuning.example to become an expert at tuning and troubleshooting your IIS apps! ***

");
                if (args.Length == 0) {
                    DisplayHelp();
                    return 1;
                }

                string siteName = null;
                string serverName = null;
                bool remove = false;
                // If an option is repeated, the later value wins. The /site: and /server: prefixes
                // match case-sensitively, while /remove ignores case. Any other argument shows the
                // help and exits with 1.
                foreach (string arg in args) {
                    if (arg.StartsWith("/site:")) {
                        siteName = arg.Substring("/site:".Length);
                    } else if (arg.StartsWith("/server:")) {
                        serverName = arg.Substring("/server:".Length);
                    } else if (arg.Equals("/remove", StringComparison.OrdinalIgnoreCase)) {
                        remove = true;
                    } else {
                        DisplayHelp();
                        return 1;
                    }
                }

                Console.WriteLine("Connecting to IIS on: {0}", serverName != null ? serverName : "localhost");
                // A bare "/site:" gives an empty name and is treated the same as leaving the
                // option out.
                if (String.IsNullOrEmpty(siteName)) {
                    DisplayHelp();
                    return 1;
                }

                if (String.Equals("all", siteName, StringComparison.OrdinalIgnoreCase)) {
                    Console.WriteLine("Scanning all sites");
                    // A null name selects the all-sites branch further down.
                    siteName = null;
                } else {
                    Console.WriteLine("Processing site {0} only", siteName);
                }
                if (remove) {
                    Console.WriteLine("WARNING: Orphaned applications WILL BE REMOVED!");
                } else {
                    Console.WriteLine("Orphaned applications will be listed, run with /remove to perform the remove.");
                }


                ServerManager mgr = null;
                // The manager is disposed by the using declaration that follows, when the try
                // block exits.
                if (!String.IsNullOrEmpty(serverName)) {
                    mgr = ServerManager.OpenRemote(serverName);
                } else {
                    mgr = new ServerManager();
                }
                using ServerManager owned = mgr;

                // Get the sites we will process; we need this indirection because we will remove the objects from the list,
                // which is not something you can do when enumerating.
                IEnumerable<Site> sitesToProcess = null;
                if (!String.IsNullOrEmpty(siteName)) {
                    // The indexer returns null for an unknown name, so that case is turned into an
                    // exception and reported with exit code 2.
                    Site siteToProcess = mgr.Sites[siteName];
                    if (siteToProcess == null) {
                        throw new InvalidOperationException("Site was not found");
                    }
                    // A single site is wrapped in an array so that ProcessSites handles both cases
                    // the same way.
                    sitesToProcess = new[] { siteToProcess };
                } else {
                    List<Site> allSites = new List<Site>();
                    for (int i = 0; i < mgr.Sites.Count; i++) {
                        allSites.Add(mgr.Sites[i]);
                    }
                    sitesToProcess = allSites;
                }

                Console.WriteLine();
                ProcessSites(mgr, sitesToProcess, remove);
                return 0;
            } catch (Exception e) {
                Console.Error.WriteLine("Failed: {0}", e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return 2;
            }
        }

        static void ProcessSites(ServerManager mgr, IEnumerable<Site> sitesToProcess, bool remove) {
            // tobeDeleted counts staged removals and only grows when remove is true.
            // eligibleForDeletion counts orphans in either mode.
            int tobeDeleted = 0;
            int scanned = 0;
            int eligibleForDeletion = 0;
            Stopwatch watch = new Stopwatch();
            watch.Start();
            // Numbers only the orphaned sites in the printed list, starting at 0.
            int index = 0;

            // Process all managed sites
            foreach (Site site in sitesToProcess) {
                scanned++;

                // root application not present
                Application app = site.Applications["/"];
                // A site is orphaned when it has no application at path "/". Any other
                // applications it still has are printed beneath it.
                if (app == null) {
                    eligibleForDeletion++;
                    Console.WriteLine("{0}: Site '{1}' (siteid:{2}) is orphaned", index++, site.Name, site.Id);
                    for (int i = 0; i < site.Applications.Count; i++) {
                        Application childApp = site.Applications[i];
                        Console.WriteLine("    {0}", childApp.Path);
                    }

                    if (remove) {
                        // Removal only changes the in-memory configuration until CommitChanges
                        // runs.
                        mgr.Sites.Remove(site);
                        tobeDeleted++;
                    }
                }
            }

            // Changes are committed only when something was removed, so listing mode writes
            // nothing. For example, with three sites, one lacking "/", and /remove given, this
            // commits once and prints "Scanned 3 sites, 1 orphaned, 1 removed".
            if (tobeDeleted > 0) {
                mgr.CommitChanges();
            }
            
            // The elapsed time covers the scan and the commit.
            Console.WriteLine("Scanned {0} sites, {1} orphaned, {2} removed in {3}ms", scanned, eligibleForDeletion, tobeDeleted, watch.ElapsedMilliseconds);
        }
    }
}
