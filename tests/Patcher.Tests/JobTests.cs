/*
 * Drives the patcher through each user job from start to finish. Most tests build a World of
 * builds, patch packages and a local server, and install a given version into a folder. They then
 * start the patcher there and steer it through PatcherProcess with screen clicks, typed text and
 * answers, waiting for lines in its log between steps. Results are read back from the installed
 * files, the exit code and patchsettings.txt. The form test and the list-sorting test instead
 * build WinForms objects in process. The generation tests run the patcher once with command-line
 * switches and open the zip it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Ionic.Zip;
using Ionic.Zip.Forms;
using Mibemex.Patcher;
using Xunit;
using P = Patcher.Tests.PatcherProcess;

namespace Patcher.Tests
{
    /// <summary>
    /// One test a job of ../shared/jobs.md, each run the way its users run it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartFillsTheRememberedLoginFromTheSettings()
        {
            // World(false) is used where no ready-made patch packages are needed; World() starts
            // with one package per pair of successive builds, as
            // GenPatchesWritesAPackageForEachPairOfSuccessiveBuilds checks.
            using (var world = new World(false))
            {
                string before = Environment.CurrentDirectory;
                // The form is built with the install folder as the current directory, so the
                // settings it reads at start come from that install; the old directory is restored
                // in finally so later tests do not inherit it.
                Environment.CurrentDirectory = world.Install(1);
                try
                {
                    using (var form = new frmMain())
                    {
                        Assert.Equal("pilot@example.com", form.Controls.Find("txtEmail", true)[0].Text);
                        Assert.Equal("launchpad", form.Controls.Find("txtPassword", true)[0].Text);
                        // On the first wizard page there is nothing to go back to, so Previous
                        // starts disabled.
                        Assert.False(form.Controls.Find("cmdPrevious", true)[0].Enabled);
                    }
                }
                finally
                {
                    Environment.CurrentDirectory = before;
                }
            }
        }

        [Fact]
        public void LoginShowsTheServersAnswerAndRemembersTheEmail()
        {
            using (var world = new World(false))
            {
                // This install has no remembered login, so the first Login click with empty fields
                // only raises the error prompt, which must be answered before typing.
                string folder = world.Install(1, "");
                using (var patcher = new P(folder, world.Url))
                {
                    patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                    patcher.WaitForLog("SetError: Please enter your store email and password.");
                    patcher.Answer();
                    patcher.Click(P.EMAIL_X, P.EMAIL_Y);
                    patcher.Type("pilot@example.com");
                    // The password field shares the email field's x position and sits at
                    // PASSWORD_Y.
                    patcher.Click(P.EMAIL_X, P.PASSWORD_Y);
                    patcher.Type("launchpad");
                    // Remember is ticked before Login; the saved email is read from
                    // patchsettings.txt only after the patcher's process has been disposed.
                    patcher.Click(P.REMEMBER_X, P.REMEMBER_Y);
                    patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                    patcher.WaitForLog("Switching to page 1 from 0");
                }
                Assert.Contains("Email=pilot@example.com", File.ReadAllLines(Path.Combine(folder, "Patcher_Data/patchsettings.txt")));
            }
        }

        [Fact]
        public void FreshInstallCopiesTheLatestBuildIntoTheFolder()
        {
            using (var world = new World(false))
            {
                // Starting from Install(0), one run must leave the folder identical to build 3 and
                // record Version=3 in the settings.
                string folder = world.Install(0);
                using (var patcher = new P(folder, world.Url))
                {
                    patcher.Click(P.EMAIL_X, P.EMAIL_Y);
                    patcher.Type("pilot@example.com");
                    patcher.Click(P.EMAIL_X, P.PASSWORD_Y);
                    patcher.Type("launchpad");
                    patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                world.AssertInstallIs(3, folder);
                Assert.Contains("Version=3", File.ReadAllLines(Path.Combine(folder, "Patcher_Data/patchsettings.txt")));
            }
        }

        [Fact]
        public void UpdateAppliesEachPatchUpToTheLatestVersion()
        {
            using (var world = new World())
            {
                string folder = world.Install(1);
                using (var patcher = P.Choose(folder, world, P.UPDATE_Y))
                {
                    // From version 1 the update needs 1-2 and then 2-3; the patch #3 line shows
                    // the run reached the second package.
                    patcher.WaitForLog("Downloading patch #3");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                world.AssertInstallIs(3, folder);
                Assert.Contains("Version=3", File.ReadAllLines(Path.Combine(folder, "Patcher_Data/patchsettings.txt")));

                // A second run on the now current folder must find nothing to do and still exit
                // with code 0.
                using (var patcher = P.Choose(folder, world, P.UPDATE_Y))
                {
                    patcher.WaitForLog("Up to date");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
            }
        }

        [Fact]
        public void RepairRestoresEveryDamagedFile()
        {
            using (var world = new World(false))
            {
                string folder = world.Install(3);
                // Four kinds of damage: one edited file, one deleted file and two files
                // overwritten with different contents; Repair must bring all of them back to build
                // 3.
                File.AppendAllText(Path.Combine(folder, "KSP.exe"), " edited");
                File.Delete(Path.Combine(folder, "shrink.txt"));
                File.WriteAllText(Path.Combine(folder, "twin1.dat"), "damaged");
                File.WriteAllText(Path.Combine(folder, "twin2.dat"), "damaged too");
                using (var patcher = P.Choose(folder, world, P.REPAIR_Y))
                {
                    patcher.Answer();
                    patcher.WaitForLog("Downloading twin2.dat");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                world.AssertInstallIs(3, folder);

                // Deleting the log first keeps the earlier run's lines out of the checks on this
                // run.
                File.Delete(Path.Combine(folder, Log.FILE));
                using (var patcher = P.Choose(folder, world, P.REPAIR_Y))
                {
                    patcher.WaitForLog("Waiting for server to verify.");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                    // With every file intact, no Received line may appear in this run's log.
                    Assert.DoesNotContain("Received", patcher.Log);
                }
            }
        }

        [Fact]
        public void GenPatchWritesThePackageFromOneBuildToTheNext()
        {
            using (var world = new World(false))
            {
                // The patcher runs once in generator mode, reading builds 1 and 2 from
                // world.Builds and writing the package to world.Patches/2/1-2.zip.
                P.Run(world.Root, "--builds=" + world.Builds, "--patches=" + world.Patches, "--gen-patch=1,2");
                using (ZipFile zip = ZipFile.Read(Path.Combine(world.Patches, "2", "1-2.zip")))
                {
                    // Each PATCHDATA.M2H line is one letter followed by a path, and ordinal
                    // sorting fixes the order. The E entries are the three files checked below as
                    // binary patches, the N entry is stored whole, and the R entries name the
                    // folder Old and its file.
                    Assert.Equal(new[] { "CEmptyDir/", "CNewFolder/", "CNewFolder/Sub/", "EKSP.exe", "Edata.bin", "Eshrink.txt",
                        "NNewFolder/Sub/added.txt", "ROld", "ROld/gone.txt" }, Text(zip, "PATCHDATA.M2H").OrderBy(line => line, StringComparer.Ordinal));
                    // MANIFEST.DAT holds three lines, as many as there are E entries.
                    Assert.Equal(3, Text(zip, "MANIFEST.DAT").Length);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(world.Builds, "2/NewFolder/Sub/added.txt")), Bytes(zip, "NewFolder/Sub/added.txt"));
                    // For each changed file, the zip entry is a bsdiff patch: written to disk and
                    // applied to build 1's copy, it must rebuild build 2's copy byte for byte.
                    foreach (string changed in new[] { "KSP.exe", "data.bin", "shrink.txt" })
                    {
                        string patch = Path.Combine(world.Root, changed + ".patch");
                        File.WriteAllBytes(patch, Bytes(zip, changed));
                        BSDiff43.ApplyPatch(Path.Combine(world.Builds, "1", changed), Path.Combine(world.Root, changed), patch);
                        Assert.Equal(File.ReadAllBytes(Path.Combine(world.Builds, "2", changed)), File.ReadAllBytes(Path.Combine(world.Root, changed)));
                    }
                }
            }
        }

        [Fact]
        public void GenPatchesWritesAPackageForEachPairOfSuccessiveBuilds()
        {
            using (var world = new World())
            {
                // Each path is cut to its part below world.Patches (the +1 drops the separator)
                // and sorted, so exactly 2/1-2.zip and 3/2-3.zip must exist.
                Assert.Equal(new[] { "2/1-2.zip", "3/2-3.zip" }, Directory.GetFiles(world.Patches, "*", SearchOption.AllDirectories)
                    .Select(path => path.Substring(world.Patches.Length + 1)).OrderBy(path => path));
            }
        }

        [Fact]
        public void WizardGoesBackAndCancelAsksBeforeQuitting()
        {
            using (var world = new World(false))
            using (var patcher = new P(world.Install(1), world.Url))
            {
                // With a remembered login the first click moves straight to page 1; Previous and
                // Cancel sit on the same row as Login.
                patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                patcher.WaitForLog("Switching to page 1 from 0");
                patcher.Click(P.PREVIOUS_X, P.LOGIN_Y);
                patcher.WaitForLog("Switching to page 0 from 1");
                patcher.Click(P.CANCEL_X, P.LOGIN_Y);
                // The first quit question is answered with Tab then Return, which must leave the
                // patcher running; the second Cancel is answered plainly and must end it with exit
                // code 0.
                patcher.Answer("Tab Return");
                Assert.False(patcher.HasExited);
                patcher.Click(P.CANCEL_X, P.LOGIN_Y);
                patcher.Answer();
                Assert.Equal(0, patcher.WaitForExit());
            }
        }

        [Fact]
        public void ProgressWindowCancelAsksBeforeQuitting()
        {
            using (var world = new World(false))
            using (var patcher = new P(world.Install(3), world.Url))
            {
                patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                patcher.WaitForLog("Switching to page 1 from 0");
                // A listener that takes the repair manifest and never answers keeps the window waiting.
                world.Server.Stop();
                // The listener must bind the same port the World server used, since world.Url
                // still points there.
                var silent = new TcpListener(IPAddress.Loopback, world.Port);
                silent.Start();
                try
                {
                    patcher.Click(P.MENU_X, P.REPAIR_Y);
                    patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                    patcher.WaitForLog("Waiting for server to verify.");
                    // This click targets the window titled Update Progress rather than the wizard.
                    patcher.Click(P.PROGRESS_CANCEL_X, P.PROGRESS_CANCEL_Y, "Update Progress");
                    patcher.Answer("Tab Return");
                    Assert.False(patcher.HasExited);
                    patcher.Click(P.PROGRESS_CANCEL_X, P.PROGRESS_CANCEL_Y, "Update Progress");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                finally
                {
                    // Stopping the listener in finally frees the port even when an assertion
                    // fails.
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void ServerErrorsShowTheirMessageAndEndThePatcher()
        {
            using (var world = new World())
            {
                // Without 2-3.zip, an update from version 2 asks for a package the server lacks,
                // and the server's message is shown as the error.
                File.Delete(Path.Combine(world.Patches, "3", "2-3.zip"));
                using (var patcher = P.Choose(world.Install(2), world, P.UPDATE_Y))
                {
                    patcher.WaitForLog("SetError: Server could not find patch file");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }

                using (var patcher = new P(world.Install(1), world.Url))
                {
                    patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                    patcher.WaitForLog("Switching to page 1 from 0");
                    // A restarted server has forgotten the token.
                    world.Server.Stop();
                    world.StartServer();
                    patcher.Click(P.MENU_X, P.UPDATE_Y);
                    patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                    patcher.WaitForLog("SetError: Failed to stay logged in.");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
            }

            // A download cut short, a server that is gone, a malformed repair list and a
            // connection that drops on every repair file each end the patcher with their error.
            Action<Action<World>, Action<World>, int, string> failAfterLogin = (atMenu, atQuestion, menuY, error) =>
            {
                using (var world = new World(false))
                {
                    // Update cases start from version 1 and repair cases from version 3; the
                    // edited KSP.exe gives a repair run a damaged file to fetch.
                    string folder = world.Install(menuY == P.UPDATE_Y ? 1 : 3);
                    File.AppendAllText(Path.Combine(folder, "KSP.exe"), " edited");
                    using (var patcher = new P(folder, world.Url))
                    {
                        patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                        patcher.WaitForLog("Switching to page 1 from 0");
                        // atMenu runs after login but before the job is chosen; atQuestion, when
                        // given, runs once the Received line appears and before the prompt that
                        // follows is answered.
                        atMenu(world);
                        patcher.Click(P.MENU_X, menuY);
                        patcher.Click(P.LOGIN_X, P.LOGIN_Y);
                        if (atQuestion != null)
                        {
                            patcher.WaitForLog("Received");
                            atQuestion(world);
                            patcher.Answer();
                        }
                        patcher.WaitForLog("SetError: " + error);
                        patcher.Answer();
                        Assert.Equal(0, patcher.WaitForExit());
                    }
                }
            };
            failAfterLogin(world => world.Misbehave(World.CUT_SHORT), null, P.UPDATE_Y, "The download failed");
            failAfterLogin(world => world.Server.Stop(), null, P.UPDATE_Y, "The download failed");
            // The malformed repair list surfaces as the name of the exception it raises rather
            // than a worded message.
            failAfterLogin(world => world.Misbehave("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\n*bad\n"), null, P.REPAIR_Y, "System.IndexOutOfRangeException");
            failAfterLogin(world => { }, world => world.Misbehave(""), P.REPAIR_Y, "The server kept closing the connection.");
        }

        [Fact]
        public void ItemWrapperComparersSortRowsByTextOrNumber()
        {
            var list = new ListView();
            // Each row's second column holds the value, and the index 1 passed to ItemWrapper
            // selects that column, as the sorted Text values show.
            var rows = new[] { "9", "100", "10" }.Select(text => new ItemWrapper(list.Items.Add(new ListViewItem(new[] { "x", text })), 1)).ToList();
            Func<System.Collections.Generic.IComparer<ItemWrapper>, string[]> sorted = comparer =>
            {
                // Sorting a copy keeps rows in its original order for each comparer.
                var copy = rows.ToList();
                copy.Sort(comparer);
                return copy.Select(row => row.Text).ToArray();
            };
            // Worked order: as strings, "10" < "100" < "9" ordinally, and the false comparers
            // reverse the ascending order, giving 9, 100, 10 as strings and 100, 10, 9 as numbers.
            Assert.Equal(new[] { "10", "100", "9" }, sorted(new ItemWrapper.StringComparer(true)));
            Assert.Equal(new[] { "9", "100", "10" }, sorted(new ItemWrapper.StringComparer(false)));
            Assert.Equal(new[] { "9", "10", "100" }, sorted(new ItemWrapper.NumericComparer(true)));
            Assert.Equal(new[] { "100", "10", "9" }, sorted(new ItemWrapper.NumericComparer(false)));
        }

        private static byte[] Bytes(ZipFile zip, string entry)
        {
            using (var data = new MemoryStream())
            {
                // The entry is extracted into memory so its bytes can be compared without touching
                // the disk.
                zip[entry].Extract(data);
                return data.ToArray();
            }
        }

        private static string[] Text(ZipFile zip, string entry)
        {
            // Empty pieces are dropped, so a trailing newline adds no blank line to the result.
            return System.Text.Encoding.UTF8.GetString(Bytes(zip, entry)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
