/*
 * Checks that upload entries survive being written out and read back only while unfinished or
 * failed. Three entries go into the shared upload dictionary under its lock. They are then
 * written, the dictionary is emptied, and the stored set is read back and compared.
 */
using System.Linq;
using xScan;
using Xunit;

namespace xScan.Tests
{
    public class FilesToUploadTests
    {
        [Fact]
        public void UnfinishedAndFailedUploadsAreKeptOnceFinishedOnesAreNot()
        {
            lock (CloudServiceManager.uploadElementsLock)
            {
                CloudServiceManager.uploadElements.Clear();
                CloudServiceManager.uploadElements["f1.Halb.pdf"] = new CloudServiceManager.UploadElement { fileName = "Halb.pdf", folderId = "f1", localFileLocation = "/tmp/a.pdf", progress = 50 };
                // The key differs from fileName here, so the later key assertion shows that
                // entries come back under their dictionary keys.
                CloudServiceManager.uploadElements["f1.Fehler.pdf"] = new CloudServiceManager.UploadElement { fileName = "Fehler (2).pdf", folderId = "f1", roomId = "r2", progress = 0, hasErrors = true };
                // Progress 100 marks this entry as finished, so it must be missing after the read.
                CloudServiceManager.uploadElements["f1.Fertig.pdf"] = new CloudServiceManager.UploadElement { fileName = "Fertig.pdf", folderId = "f1", progress = 100 };
            }

            FilesToUpload.writeNotUploadedFiles();
            lock (CloudServiceManager.uploadElementsLock)
            {
                // With the live dictionary empty, whatever is read back must come from the written
                // state.
                CloudServiceManager.uploadElements.Clear();
            }

            var kept = FilesToUpload.readNotUploadedFiles();
            Assert.Equal(new[] { "f1.Fehler.pdf", "f1.Halb.pdf" }, kept.Keys.OrderBy(key => key));
            Assert.Equal("/tmp/a.pdf", kept["f1.Halb.pdf"].localFileLocation);
            Assert.True(kept["f1.Fehler.pdf"].hasErrors);
            Assert.Equal("r2", kept["f1.Fehler.pdf"].roomId);
            // Reading takes them up once: the next start finds nothing.
            Assert.Empty(FilesToUpload.readNotUploadedFiles());
        }
    }
}
