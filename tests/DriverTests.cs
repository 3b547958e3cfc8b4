/*
 * Drives each A2MCU driver block through a Host. Port updates go into the ThingIn, and the I2C
 * commands the drivers emit are read back from the messages that reach the ThingOut. Commands
 * turns such a message's JSON into short strings for comparing. CtrlProbe records which control
 * messages reach a driver. The last test runs the example program with the console captured and
 * looks for its key lines.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Obdetra.API.Plegma;
using Obdetra.API.Spike;
using Obdetra.Logic;
using Obdetra.Logic.Blocks.A2MCU;
using Obdetra.Logic.Blocks.A2MCU.Drivers;
using Obdetra.Logic.Blocks.A2MCU.Drivers.LCD;
using Obdetra.Logic.Blocks.A2MCU.Drivers.Sensors.I2C;
using Xunit;

namespace Obdetra.Logic.Tests
{
    /// <summary>A driver that records the control messages that reach it.</summary>
    public class CtrlProbe : I2CReadTrigger
    {
        public readonly BlockingCollection<object> Received = new BlockingCollection<object>();

        /// <summary>
        /// No base call, so control requests are only recorded here and never passed on to
        /// I2CReadTrigger's handler.
        /// </summary>
        public override void HandleCtrlMsg(ExternalActionRequestInfo RequestInfo)
        {
            Received.Add(RequestInfo.ActionData);
        }
    }

    public class DriverTests
    {
        /// <summary>Device/register, r or w with the read length, then the value in hex.</summary>
        private static string[] Commands(string Json)
        {
            // For example, a read of 2 bytes from device 32, register 5, with a null value becomes
            // "20/05 r2 ". Addresses are two hex digits, and the string ends in a space because a
            // null value gives an empty hex string.
            return JsonConvert.DeserializeObject<I2CCommand[]>(Json).Select(c => $"{c.devaddress:X2}/{c.register:X2} {(c.IsWrite ? "w" : "r")}{c.ReadLength} {Convert.ToHexString(c.value ?? new byte[0])}").ToArray();
        }

        [Fact]
        public void I2CReadTriggerSendsOneReadCommandWhenALengthArrives()
        {
            // Ports are indexed by position: dev, reg and len feed the triggers, and out and out2
            // (ThingOut inputs 3 and 4) receive their commands.
            using var host = new Host(("dev", typeof(byte)), ("reg", typeof(int)), ("len", typeof(int)), ("out", typeof(string)), ("out2", typeof(string)));
            var connected = new I2CReadTrigger();
            // connected takes device and register from ports 0 and 1, configured from its config
            // properties; both take the length from port 2.
            var configured = new I2CReadTrigger() { DeviceAddressConfig = 0x4A, RegisterAddressConfig = 0x16 };
            var outputs = host.ThingIn.Outputs;
            host.Build(new Block[] { connected, configured },
                (outputs[0], connected.DevAddr), (outputs[1], connected.Register), (outputs[2], connected.ByteLength), (outputs[2], configured.ByteLength),
                (connected.Outputs[0], host.ThingOut.Inputs[3]), (configured.Outputs[0], host.ThingOut.Inputs[4]));

            // Device and register alone send nothing; a command goes out only once a length
            // arrives.
            host.Send(0, "32");
            host.Send(1, "5");
            Assert.Empty(host.Sent);
            host.Send(2, "2");

            // Keying by port id splits the two triggers' messages and fails on a second message to
            // the same port; each message must hold exactly one command.
            var sent = host.Sent.ToDictionary(m => m.PortKey.PortId, m => Assert.Single(Commands(m.PortState)));
            // "32" and "5" show as 20 and 05 in hex, and the length "2" gives r2.
            Assert.Equal("20/05 r2 ", sent["out"]);
            Assert.Equal("4A/16 r2 ", sent["out2"]);
        }

        [Fact]
        public void LcdDriverTurnsTextAndColourIntoI2CCommands()
        {
            using var host = new Host(("text", typeof(string)), ("color", typeof(string)), ("lcd", typeof(string)));
            var lcd = new GrovePi2x16LCDDriver();
            host.Build(new Block[] { lcd }, (host.ThingIn.Outputs[0], lcd.Text), (host.ThingIn.Outputs[1], lcd.Color), (lcd.LCDCommands, host.ThingOut.Inputs[2]));

            // The spaces around the commas are accepted; 10, 20 and 30 appear as 0A, 14 and 1E in
            // the last three writes to device 62.
            host.Send(1, "10, 20,30");
            // Take blocks for the next message, so each send is matched to its own message, in
            // order.
            Assert.Equal(new[] { "62/00 w0 00", "62/01 w0 00", "62/08 w0 AA", "62/04 w0 0A00", "62/03 w0 1400", "62/02 w0 1E00" }, Commands(host.Sent.Take().PortState));
            host.Send(0, "Hi");
            // Three setup writes come first, then the text bytes: "Hi" is 48 69 in ASCII.
            Assert.Equal(new[] { "3E/80 w0 01", "3E/80 w0 28", "3E/80 w0 0C", "3E/40 w0 4869" }, Commands(host.Sent.Take().PortState));
            // Empty text still sends a message, but it holds no commands.
            host.Send(0, "");
            Assert.Empty(Commands(host.Sent.Take().PortState));
        }

        [Fact]
        public void ProximityDecodesRepliesOfItsDeviceOnly()
        {
            using var host = new Host(("i2c", typeof(I2CCommand)));
            var proximity = new ProximityMax44000();
            host.Build(new Block[] { proximity }, (host.ThingIn.Outputs[0], proximity.I2CResponse));

            host.Send(0, new I2CCommand() { devaddress = 0x4A, register = 0x16, value = new byte[] { 60 } });
            Assert.Equal((byte)37, proximity.ProxiOut.Value);
            // A reply from device 10 leaves ProxiOut at the 37 decoded from device 4A's reply.
            host.Send(0, new I2CCommand() { devaddress = 0x10, register = 0x16, value = new byte[] { 0 } });
            Assert.Equal((byte)37, proximity.ProxiOut.Value);
        }

        [Fact]
        public void AccelerometerConfiguresItsDriverOnDeployAndDecodesG()
        {
            using var host = new Host(("i2c", typeof(I2CCommand)));
            var accelerometer = new AccelerometerBma2x2();
            host.Build(new Block[] { accelerometer }, (host.ThingIn.Outputs[0], accelerometer.I2CResponse));

            // Deploying in Build fills Init with one step of one control message, addressed to the
            // host's thing and this block.
            var ctrl = Assert.Single(Assert.Single(accelerometer.Init.Seq).CtrlMsgs);
            Assert.Equal((eA2mcuCtrlType.D2A_DriverConfig, host.Thing.ThingKey, accelerometer.BlockKey), (ctrl.Type, ctrl.ThingKey, ctrl.BlockKey));
            var driconf = Assert.IsType<SpikeDriconf>(ctrl.Data);
            var i2c = Assert.IsType<SpikeDriconfInputI2c>(driconf.Data);
            // The driver configuration asks for reads of 6 bytes from register 02 of slave 10.
            Assert.Equal((eSpikeDriconfTypes.InputI2c, (byte)0x10, (byte)0x02, 6), (driconf.Type, i2c.SlaveAddress, i2c.RegisterAddress, i2c.Length));

            // A 6-byte reply from that slave and register is decoded into X, Y and Z in g, as
            // floats.
            host.Send(0, new I2CCommand() { devaddress = 0x10, register = 0x02, value = new byte[] { 0x00, 0x40, 0x00, 0x00, 0x00, 0xC0 } });
            Assert.Equal(new object[] { 2f, 0f, -2f }, accelerometer.Outputs.Select(o => o.Value));
        }

        [Fact]
        public void CtrlRequestsReachHandleCtrlMsg()
        {
            using var host = new Host();
            var probe = new CtrlProbe();
            host.Build(new Block[] { probe });

            // The first request has the default action type and must not reach HandleCtrlMsg; only
            // the Ctrl request does. Waiting for both saves lets both requests finish before
            // Received is read.
            host.Manager.RequestExternalGraphAction(probe.BlockKey, "event");
            host.Manager.RequestExternalGraphAction(probe.BlockKey, "ctrl", eBlockActionType.Ctrl);
            host.NextSave();
            host.NextSave();
            Assert.Equal("ctrl", Assert.Single(probe.Received));
        }

        [Fact]
        public void ExamplePrintsWhatTheThingOutHandsOnAndTheSensorOutputs()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured around Main and restored in finally, so a failing Main
            // does not leave the console redirected for later tests.
            Console.SetOut(output);
            try { Obdetra.Example.Program.Main(); }
            finally { Console.SetOut(console); }

            var text = output.ToString();
            // JSON shows the addresses in decimal: 74 and 22 are 0x4A and 0x16, here with a 6-byte
            // read and a null value.
            Assert.Contains("ThingOut -> i2c-read #3: [{\"devaddress\":74,\"register\":22,\"IsWrite\":false,\"ReadLength\":6,\"value\":null}]", text);
            Assert.Contains("Proximity: 37", text);
            Assert.Contains("Acceleration (g): X 2, Y 0, Z -2", text);
        }
    }
}
