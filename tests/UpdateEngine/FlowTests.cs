/*
 * Checks how update flows end when the engine holds no usable remote version: download and
 * check-new return false, execute returns true but records an error, and a timeout flag replaces
 * the last error with the generic failure message.
 */
using calrivio.Common;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.UpdateEngine
{
    public class FlowTests
    {
        [Fact]
        public void FlowsWithNoRemoteVersionEndWithAnError()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            // Each flow below reads the remote version from this engine, so clearing it makes
            // every step run without one.
            scope.m_engine.SetRemoteVersion(null);
            Assert.False(new UpdateFlow_Download(0).Run());
            Assert.False(new UpdateFlow_CheckNew(0).Run());
            // Execute still returns true, so its failure shows only in the error message checked
            // next.
            Assert.True(new UpdateFlow_Execute(0).Run());
            Assert.Equal(string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("数据丢失")), scope.m_engine.GetLastErrorMsg());
            // The flow is never run; setting its timeout flag alone is enough to overwrite the
            // engine's last error.
            new UpdateFlow_CheckConfirm(0).SetFlag(EMUpdateFlowFlag.EM_FLOW_TIMEOUT, true);
            Assert.Equal(UpdateDef.UPDATE_MSG_FAILED, scope.m_engine.GetLastErrorMsg());
        }

        [Fact]
        public void ADownloadWithNoTaskFails()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            // a torrent, which nothing here downloads
            REMOTE_VERSION ver = new REMOTE_VERSION();
            ver.nVersion = 2;
            // Port 1 on loopback is used only as a URL; the download must fail before any
            // connection matters.
            ver.strTorrentFile = "http://127.0.0.1:1/2.torrent";
            ver.strHttpResources.Add("http://127.0.0.1:1/2.mpk");
            scope.m_engine.SetRemoteVersion(ver);
            Assert.False(new UpdateFlow_Download(0).Run());
            // a package URL that is not http
            ver.strTorrentFile = string.Empty;
            // The torrent is cleared, so only the HTTP resource list is left, and its one entry is
            // an ftp URL.
            ver.strHttpResources[0] = "ftp://127.0.0.1:1/2.mpk";
            Assert.False(new UpdateFlow_Download(0).Run());
        }
    }
}
