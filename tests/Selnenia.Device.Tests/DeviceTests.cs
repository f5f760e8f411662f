/*
 * xUnit tests that run the library's client side against the Unit server from UnitStandIn over
 * loopback. DeviceTests builds a new unit and a logged-on, started transport in its constructor
 * for each test and disposes both afterwards, so the clock, flash and job list start fresh every
 * time. UdpDeviceFinderTests starts its own unit and checks that discovery reports it on loopback,
 * then reports it expired after the unit is disposed.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Selnenia.Device.Connection;
using Selnenia.Device.Port;
using Selnenia.Device.Util;
using UnitStandIn;
using Xunit;

// The stand-ins bind the unit's fixed ports, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selnenia.Device.Tests {

    /// <summary>
    /// Each test talks to a fresh stand-in of the unit, connected by host name through
    /// NetworkCommunicationPort and logged on with EcAuth.
    /// </summary>
    public class DeviceTests : IDisposable {

        private Unit unit_;
        private SecureTransport transport_;
        private DeviceUtil util_ = new DeviceUtil();

        public DeviceTests() {

            var logons = new Logons();
            logons.add("admin:secret");
            // A null key gives the unit no shared key, so the client must log on with the name and
            // credential added just above. The test at network_port_connects_by_host_name shows
            // that NetworkCommunicationPort connects to the same PortNumber.
            unit_ = new Unit(NetworkCommunicationPort.PortNumber, null, logons);
            unit_.start();

            transport_ = new SecureTransport(new NetworkCommunicationPort("127.0.0.1")) {
                logon_name = "admin",
                logon_credential = "secret"
            };
            // Every test relies on the constructor having finished negotiate_client and then start
            // before any DeviceUtil call.
            transport_.negotiate_client();
            transport_.start();
        }

        public void Dispose() {

            transport_.Dispose();
            unit_.Dispose();
        }

        /// <summary>
        /// Returns the page data and hands back the spare area through the out parameter.
        /// </summary>
        private byte[] page(int block, int page, out byte[] spare) {

            byte[] data;
            util_.read_raw_flash(transport_, block, page, out data, out spare);
            return data;
        }

        [Fact]
        public void network_port_connects_by_host_name() {

            Assert.Equal("127.0.0.1:" + NetworkCommunicationPort.PortNumber, transport_.port.RemoteEndPoint);
            util_.ping(transport_);
        }

        [Fact]
        public void version_and_serial_number_come_back() {

            var version = util_.get_version(transport_);
            Assert.Equal(Unit.Model, version.model);
            Assert.Equal("1.2.3", version.version_string);
            Assert.Equal(Unit.SerialNumber, util_.get_serial_number(transport_));
        }

        [Fact]
        public void the_clock_reads_back_as_set() {

            // The unit keeps only an offset from its own clock, so the time it returns moves
            // forward from the set value by the time that has passed; the five-second range allows
            // for that.
            var time = new DateTime(2020, 5, 6, 7, 8, 9);
            util_.set_time(transport_, time);
            Assert.InRange(util_.get_time(transport_), time, time.AddSeconds(5));
        }

        [Fact]
        public void query_jobs_lists_a_job_until_stop_job_drops_it() {

            // DataEraser.start creates an erase job on the unit, so the list holds that one job
            // until stop_job removes it.
            var eraser = new DataEraser(transport_);
            eraser.start();
            var job = Assert.Single(util_.query_jobs(transport_));
            Assert.Equal(eraser.job_id, job.id);
            Assert.Equal("erase", job.name);

            util_.stop_job(transport_, eraser.job_id);
            Assert.Empty(util_.query_jobs(transport_));
        }

        [Fact]
        public void an_error_reply_is_a_device_exception_with_its_code() {

            // No job exists here and job ids start at 1, so 999 gets an UnknownJob error reply.
            // The message is formatted from the code, so comparing messages checks the code.
            var error = Assert.Throws<DeviceException>(() => util_.stop_job(transport_, 999));
            Assert.Equal(new DeviceException(Unit.UnknownJob).Message, error.Message);
        }

        [Fact]
        public void read_raw_flash_gives_the_page_asked_for_until_clear_data_erases_it() {

            byte[] spare;
            var data = page(2, 3, out spare);
            Assert.Equal(Unit.PageSize, data.Length);
            Assert.Equal(Unit.SpareSize, spare.Length);
            // Each page starts with every byte set to its own index block*Pages+page, so block 2,
            // page 3 holds 2*4+3 = 11. After clear_data every data and spare byte is 0xFF.
            Assert.All(data, b => Assert.Equal(2 * Unit.Pages + 3, b));

            util_.clear_data(transport_);
            Assert.All(page(2, 3, out spare).Concat(spare), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void shutdown_and_restart_are_acknowledged() {

            util_.shutdown(transport_);
            util_.restart(transport_);
        }

        [Fact]
        public void data_eraser_completes_and_erases_the_flash() {

            var eraser = new DataEraser(transport_);
            eraser.start();
            var polls = 1;
            // The unit's erase job completes on its third status poll, so the ten-poll limit only
            // catches a job that never completes.
            while (!eraser.check_status()) {
                Assert.True(++polls < 10);
            }

            byte[] spare;
            Assert.All(page(0, 1, out spare), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void firmware_writer_transfers_starts_and_completes() {

            var image = new byte[3000];
            new Random(1).NextBytes(image);
            var writer = new FirmwareWriter(transport_, Firmware.from_stream(new System.IO.MemoryStream(image)));

            // A 3000-byte image sent in 1024-byte chunks still has bytes left after the first
            // call, and start throws until every byte has been transferred.
            Assert.False(writer.transfer(1024));
            Assert.Throws<InvalidOperationException>(() => writer.start());
            while (!writer.transfer(1024)) {
            }
            Assert.Equal(image.Length, writer.transferred);
            writer.start();

            int progress;
            var polls = 1;
            // After start, each status poll adds 25 percent, so the fourth poll reports completion
            // with progress at 100.
            while (!writer.check_status(out progress)) {
                Assert.True(++polls < 10);
            }
            Assert.Equal(100, progress);
        }
    }

    public class UdpDeviceFinderTests {

        [Fact]
        public void finds_the_stand_in_on_loopback_and_expires_it_once_it_stops_answering() {

            var found = new TaskCompletionSource<IPAddress>();
            var expired = new TaskCompletionSource<IPAddress>();
            // Port 0 lets the TCP listener take any free port, which this test does not use;
            // discovery still uses the unit's fixed UDP port.
            var unit = new Unit(0, null, new Logons());
            unit.start();
            using (var finder = new UdpDeviceFinder(Unit.DeviceType, IPAddress.Loopback)) {
                finder.on_find += address => found.TrySetResult(address);
                finder.on_expire += address => expired.TrySetResult(address);
                finder.start();
                Assert.Equal(IPAddress.Loopback, Waits.result(found.Task));

                unit.Dispose();
                // Expiry is reported only after the disposed unit stops answering discovery
                // packets, so this wait is allowed up to 20000 ms.
                Assert.Equal(IPAddress.Loopback, Waits.result(expired.Task, 20000));
            }
        }
    }
}
