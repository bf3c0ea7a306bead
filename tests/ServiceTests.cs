using System;
using System.IO;
using System.Linq;
using QuasaVel.Setup;
using Xunit;

namespace QuasaVel.Setup.Tests
{
    /// <summary>
    /// Needs tests/run.sh: the setup-service stand-in running behind an unreachable primary in
    /// QUASAVEL_SETUP_BASES, and the user folders in a temp folder.
    /// </summary>
    public class ServiceTests
    {
        private static readonly string Stub = Environment.GetEnvironmentVariable("QUASAVEL_SETUP_BASES").Split(' ').Last();
        private static readonly Action<int, string> Quiet = (percent, text) => { };

        [Fact]
        public void CheckAccessFailsOverToStubWhichRefuses()
        {
            string baseUrl;
            var reply = new Service("lvcoord", Guid.NewGuid().ToString()).CheckAccess(Quiet, out baseUrl);
            Assert.Equal(State.NotAuthorized, reply.State);
            Assert.Equal("not-entitled", reply.Reason);
            Assert.Equal(Stub, baseUrl);
        }

        [Fact]
        public void CheckAccessNeedsMachineGuid()
        {
            string baseUrl;
            var reply = new Service("lvcoord", "not-a-guid").CheckAccess(Quiet, out baseUrl);
            Assert.Equal(State.Error, reply.State);
            Assert.Equal("Could not read this PC's Machine ID.", reply.Message);
            Assert.Null(baseUrl);
        }

        [Fact]
        public void InstallForRefusedMachineReturnsRefusalAndWritesNothing()
        {
            var service = new Service("lvstudio", Guid.NewGuid().ToString());
            Result result;
            var reply = service.Install(Quiet, out result);
            Assert.Equal(State.NotAuthorized, reply.State);
            Assert.Equal("not-entitled", reply.Reason);
            Assert.Null(result);
            Assert.False(Directory.Exists(service.Root));
            Assert.False(Directory.Exists(service.Addins));
        }

        [Fact]
        public void SentRequestIsSavedAndPending()
        {
            var service = new Service("lvmodel", Guid.NewGuid().ToString());
            service.SendRequest(new Requester { person = "Ada Byron", email = "ada@example.com", phone = "+44 20 7946 0000", note = "Site office" });
            var saved = Service.LoadRequester();
            Assert.Equal(new[] { "Ada Byron", "ada@example.com", "+44 20 7946 0000", "Site office" }, new[] { saved.person, saved.email, saved.phone, saved.note });
            string baseUrl;
            Assert.Equal("pending", service.CheckAccess(Quiet, out baseUrl).Reason);
            Assert.Equal("not-entitled", new Service("lvcoord", service.Machine).CheckAccess(Quiet, out baseUrl).Reason);
        }

        [Fact]
        public void RejectedRequestThrows()
        {
            var service = new Service("lvmodel", Guid.NewGuid().ToString());
            var error = Assert.Throws<IOException>(() => service.SendRequest(new Requester { person = "Ada Byron", email = "ada@example.com", phone = "" }));
            Assert.Equal("Could not reach QuasaVel. Your request was not confirmed. Please try again.", error.Message);
        }
    }
}
