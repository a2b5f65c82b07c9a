/*
 * Checks single rules of the patcher. Some tests steer the patcher process through updates from
 * altered installs. Others call Authentication, BSDiff43, HTTPFetcher, FreshDownload, Manifest and
 * M2HBuilder directly. Several set static or process-wide state, such as
 * Program.PATCHER_INTERFACE_URL or the current directory, before the call, and work in temp
 * folders under PatcherTests that they delete afterwards. The Patch helper builds a bsdiff file by
 * hand so one applying rule can be tested with exact bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Ionic.BZip2;
using Ionic.Zip;
using Mibemex.Patcher;
using Mibemex.Patcher.WebAPIs;
using Xunit;
using P = Patcher.Tests.PatcherProcess;

namespace Patcher.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void UpdateStopsOnAnEditedFileAndSkipsEditedParts()
        {
            using (var world = new World())
            {
                string edited = world.Install(1);
                File.AppendAllText(Path.Combine(edited, "KSP.exe"), " edited");
                using (var patcher = P.Choose(edited, world, P.UPDATE_Y))
                {
                    // An edited KSP.exe fails the before-hash check; the patcher ends with exit
                    // code 2 and the settings keep Version=1.
                    patcher.WaitForLog("SetError: Before patching, we were expecting");
                    patcher.Answer();
                    Assert.Equal(2, patcher.WaitForExit());
                }
                Assert.Contains("Version=1", File.ReadAllLines(Path.Combine(edited, "Patcher_Data/patchsettings.txt")));

                string parts = world.Install(2);
                // A changed file under GameData/Parts is logged as skipped rather than failing the
                // update, and it keeps the user's content.
                string part = Path.Combine(parts, "GameData/Parts/engine.cfg");
                File.WriteAllText(part, "my own part");
                using (var patcher = P.Choose(parts, world, P.UPDATE_Y))
                {
                    patcher.WaitForLog("has been messed with;  Skipping.");
                    patcher.Answer();
                    // The run goes on after the skip, and this later log line is awaited before
                    // the second answer.
                    patcher.WaitForLog("N2U: 3!=3");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                Assert.Equal("my own part", File.ReadAllText(part));
                // The part is set to build 3's content so the rest of the folder can be compared
                // with build 3 as a whole.
                File.WriteAllText(part, "part 3");
                world.AssertInstallIs(3, parts);

                string corrupt = world.Install(1);
                using (ZipFile zip = ZipFile.Read(Path.Combine(world.Patches, "2", "1-2.zip")))
                {
                    // The KSP.exe entry of the 1-2 package is replaced by 40 zero bytes, which is
                    // not a valid patch; the update must stop with Could not apply patch, exit
                    // with 0 and leave Version=1.
                    zip.UpdateEntry("KSP.exe", new byte[40]);
                    zip.Save();
                }
                using (var patcher = P.Choose(corrupt, world, P.UPDATE_Y))
                {
                    patcher.WaitForLog("SetError: Could not apply patch.");
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                Assert.Contains("Version=1", File.ReadAllLines(Path.Combine(corrupt, "Patcher_Data/patchsettings.txt")));
            }
        }

        [Fact]
        public void ForcedVersionStandsInForTheLatestVersion()
        {
            using (var world = new World())
            {
                string folder = world.Install(1);
                // --force-version=2 makes version 2 the target, so only 1-2 is applied even though
                // build 3 exists.
                using (var patcher = P.Choose(folder, world, P.UPDATE_Y, "--force-version=2"))
                {
                    patcher.Answer();
                    Assert.Equal(0, patcher.WaitForExit());
                }
                world.AssertInstallIs(2, folder);
            }
        }

        [Fact]
        public void AuthenticateRefusesAWrongPasswordAndAMissingServer()
        {
            using (var world = new World(false))
            {
                // Authenticate is pointed at the test server through this static field before the
                // call.
                Program.PATCHER_INTERFACE_URL = world.Url;
                int newVer;
                string error;
                Assert.False(Authentication.Authenticate(1, "KSP_win", "pilot@example.com", "wrong", out newVer, out error));
                Assert.Equal("Wrong store email or password.", error);

                world.Server.Stop();
                Assert.False(Authentication.Authenticate(1, "KSP_win", "pilot@example.com", "launchpad", out newVer, out error));
                // With the server stopped, the call still returns false instead of throwing, and
                // the error starts with a fixed prefix.
                Assert.StartsWith("Could not reach the patch server", error);
            }
        }

        [Fact]
        public void BSDiffPatchesToAndFromAnEmptyFileAndRefusesACorruptOne()
        {
            // A fresh folder per run under the temp path, removed in finally together with every
            // file made here.
            string folder = Path.Combine(Path.GetTempPath(), "PatcherTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string old = Path.Combine(folder, "old"), target = Path.Combine(folder, "target");
                string patch = Path.Combine(folder, "patch"), rebuilt = Path.Combine(folder, "rebuilt");
                // Both edge cases, patching from an empty file and patching to an empty file, must
                // round-trip.
                foreach (var pair in new[] { Tuple.Create("", "from nothing"), Tuple.Create("to nothing", "") })
                {
                    File.WriteAllText(old, pair.Item1);
                    File.WriteAllText(target, pair.Item2);
                    File.WriteAllBytes(patch, BSDiff43.CreatePatch(old, target));
                    // rebuilt is deleted first so its content can only come from this apply.
                    File.Delete(rebuilt);
                    BSDiff43.ApplyPatch(old, rebuilt, patch);
                    Assert.Equal(pair.Item2, File.ReadAllText(rebuilt));
                }
                // Forty zero bytes lack the BSDIFF40 header, and ApplyPatch must throw
                // InvalidOperationException.
                File.WriteAllBytes(patch, new byte[40]);
                Assert.Throws<InvalidOperationException>(() => BSDiff43.ApplyPatch(old, rebuilt, patch));

                // A diff run that reaches past the end of the old file adds nothing there.
                File.WriteAllText(old, "ab");
                // Trace: control {4,0,0} adds 4 diff bytes onto old and copies no extra. Old is
                // "ab", so new[0]='a'+1='b' and new[1]='b'+1='c'. Positions 2 and 3 lie past old's
                // end, so they take the diff bytes 'c' and 'd' unchanged, giving "bccd".
                File.WriteAllBytes(patch, Patch(new long[] { 4, 0, 0 }, new byte[] { 1, 1, (byte)'c', (byte)'d' }, 4));
                BSDiff43.ApplyPatch(old, rebuilt, patch);
                Assert.Equal("bccd", File.ReadAllText(rebuilt));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A BSDIFF40 file of these control triples and diff block, with no extra data.
        /// </summary>
        private static byte[] Patch(long[] control, byte[] diff, long newSize)
        {
            // The bzip2 stream is disposed with leaveOpen true, which finishes the compressed data
            // while the MemoryStream stays readable for ToArray.
            Func<byte[], byte[]> compress = data =>
            {
                var compressed = new MemoryStream();
                using (var bz2 = new BZip2OutputStream(compressed, true))
                    bz2.Write(data, 0, data.Length);
                return compressed.ToArray();
            };
            // Each control value becomes eight bytes through BitConverter, which matches the
            // format's number encoding for the non-negative values used here on a little-endian
            // machine.
            byte[] ctrl = compress(control.SelectMany(BitConverter.GetBytes).ToArray());
            byte[] diffBZ2 = compress(diff);
            var patch = new MemoryStream();
            // Layout: the BSDIFF40 magic, then three 64-bit values (control block length, diff
            // block length, new file size), then the control block, the diff block and an empty
            // compressed extra block.
            foreach (byte[] part in new[] { Encoding.ASCII.GetBytes("BSDIFF40"), BitConverter.GetBytes((long)ctrl.Length),
                BitConverter.GetBytes((long)diffBZ2.Length), BitConverter.GetBytes(newSize), ctrl, diffBZ2, compress(new byte[0]) })
                patch.Write(part, 0, part.Length);
            return patch.ToArray();
        }

        [Fact]
        public void DownloadsReachTheirListenerOnceAndHandOnTheirErrors()
        {
            using (var world = new World(false))
            {
                string saved = Path.Combine(world.Root, "saved.txt");
                File.WriteAllText(saved, new string('x', 200));
                // The request carries only act=auth, so the server answers with its missing-login
                // error, which is saved to disk.
                var fetcher = new HTTPFetcher(world.Url);
                fetcher.SetField("act", "auth");
                int calls = 0;
                var done = new ManualResetEvent(false);
                HTTPFetcher.HTTPDownloadCompleteDelegate count = (e, file) => calls++;
                // Adding the same handler twice through AddDownloadHandlerOnce must register it
                // once, so calls ends at 1.
                fetcher.AddDownloadHandlerOnce(count);
                fetcher.AddDownloadHandlerOnce(count);
                fetcher.DownloadComplete += (e, file) => done.Set();
                fetcher.SaveToDisk(saved);
                // The wait on done bounds each download at ten seconds.
                Assert.True(done.WaitOne(10000));
                Assert.Equal(1, calls);
                // The saved file held 200 x's before; afterwards it holds only the server's
                // shorter answer, so the old content is replaced, not overwritten in place.
                Assert.Equal("error=Please enter your store email and password.\n", File.ReadAllText(saved));

                // The server now cuts its reply short; FreshDownload reads its address from
                // PATCHER_INTERFACE_URL and must hand a WebException to its listener.
                world.Misbehave(World.CUT_SHORT);
                Program.PATCHER_INTERFACE_URL = world.Url;
                WebException error = null;
                var fresh = new FreshDownload();
                fresh.DownloadComplete += (e, message) => { error = e; done.Set(); };
                // done is reused, so it is reset before the second wait.
                done.Reset();
                fresh.Download();
                Assert.True(done.WaitOne(10000));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void ManifestChecksTheHashBeforeAndAfterPatching()
        {
            string before = Environment.CurrentDirectory;
            string folder = Path.Combine(Path.GetTempPath(), "PatcherTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            // The manifest names files by relative path, so the current directory is moved into
            // the temp folder and restored in finally.
            Environment.CurrentDirectory = folder;
            try
            {
                // One manifest line holds a path, the MD5 before patching and the MD5 after,
                // separated by tabs.
                File.WriteAllText("MANIFEST.DAT", "Data/a.txt\t" + PatchUtils.MD5("old") + "\t" + PatchUtils.MD5("new") + "\n");
                File.WriteAllText("Data/a.txt", "old");
                File.WriteAllText("Data/a.txt.new", "new");
                File.WriteAllText("other.txt", "other");
                var manifest = new Manifest("MANIFEST.DAT");

                // Trace: a.txt holds "old", so it matches the before-hash (true) but not the
                // after-hash (false). a.txt.new holds "new" and is checked against a.txt's
                // after-hash, so it matches only with false. A full path resolves to the same
                // entry as the relative one.
                Assert.True(manifest.Check(Path.GetFullPath("Data/a.txt"), true));
                Assert.False(manifest.Check("Data/a.txt", false));
                Assert.True(manifest.Check("Data/a.txt.new", false));
                Assert.False(manifest.Check("Data/a.txt.new", true));
                Assert.Equal(PatchUtils.MD5("new"), manifest.GetHashOf("Data/a.txt.new", false));
                // A file the manifest does not list, and any file checked against an empty
                // manifest, passes.
                Assert.True(manifest.Check("other.txt", true));
                Assert.True(new Manifest().Check("Data/a.txt", false));
            }
            finally
            {
                Environment.CurrentDirectory = before;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void IgnoreFileLeavesOutOnlyThePatchersOwnFolder()
        {
            // Both separators are accepted, and the bare folder name counts too.
            Assert.True(M2HBuilder.IgnoreFile("Patcher_Data/patcher.log"));
            Assert.True(M2HBuilder.IgnoreFile("Patcher_Data\\patchsettings.txt"));
            Assert.True(M2HBuilder.IgnoreFile("Patcher_Data"));
            // Only the top-level Patcher_Data folder is left out: a longer name starting with it,
            // or the same name deeper in the tree, is kept.
            Assert.False(M2HBuilder.IgnoreFile("Patcher_Data2/a.txt"));
            Assert.False(M2HBuilder.IgnoreFile("GameData/Patcher_Data/a.txt"));
        }
    }
}
