/*
 * Wires the example end to end: a ThingIn block feeds an LCD driver, an I2C read trigger and two
 * I2C sensor drivers, and a ThingOut block collects the LCD commands and read requests. The graph
 * is validated and deployed, then handed to a GraphManager whose Loader returns it only for its
 * own key. Each simulated port update goes to ThingIn as an external action, and the next is sent
 * only after the Saver releases the semaphore or the wait times out.
 */
using System;
using System.Threading;
using Obdetra.API.Plegma;
using Obdetra.API.Spike;
using Obdetra.Logic;
using Obdetra.Logic.Blocks.A2MCU;
using Obdetra.Logic.Blocks.A2MCU.Drivers;
using Obdetra.Logic.Blocks.A2MCU.Drivers.LCD;
using Obdetra.Logic.Blocks.A2MCU.Drivers.Sensors.I2C;
using Obdetra.Logic.Blocks.Things;

namespace Obdetra.Example
{
    /// <summary>
    /// Does the host's part: builds a graph of one MCU thing and the four A2MCU drivers, runs it in a
    /// GraphManager and feeds it port updates.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var node = new NodeKey(new UserKey("example-user"), "example-node");
            var thingKey = new ThingKey(node, "mcu");
            var thing = new Thing() { ThingKey = thingKey };
            // The order fixes the indexes: BaseThings gives IO n the type and name of Ports[n], so
            // Outputs[3] is the I2CCommand reply, and Inputs[4] and Inputs[5] are the lcd and
            // i2c-read ports.
            foreach (var (id, type) in new[] { ("text", typeof(string)), ("color", typeof(string)), ("bytelength", typeof(int)), ("i2c-reply", typeof(I2CCommand)), ("lcd", typeof(string)), ("i2c-read", typeof(string)) })
                thing.Ports.Add(new Port() { PortKey = new PortKey(thingKey, id), Type = type });

            var graph = new Graph(new GraphKey(node, "example-graph"));
            // True builds a ThingIn with one output per port and no inputs; false builds a
            // ThingOut with one input per port.
            var thingIn = new BaseThings(thing, true);
            var thingOut = new BaseThings(thing, false);
            var lcd = new GrovePi2x16LCDDriver();
            var trigger = new I2CReadTrigger() { DeviceAddressConfig = 0x4A, RegisterAddressConfig = 0x16 };
            var proximity = new ProximityMax44000();
            var accelerometer = new AccelerometerBma2x2();
            // AddBlock numbers the blocks in this order, from 1 for thingIn to 6 for thingOut.
            foreach (var block in new Block[] { thingIn, lcd, trigger, proximity, accelerometer, thingOut })
                graph.AddBlock(block);
            graph.Connect(thingIn.Outputs[0], lcd.Text);
            graph.Connect(thingIn.Outputs[1], lcd.Color);
            graph.Connect(thingIn.Outputs[2], trigger.ByteLength);
            // One output may feed several inputs, so both sensor drivers receive every I2C reply.
            graph.Connect(thingIn.Outputs[3], proximity.I2CResponse);
            graph.Connect(thingIn.Outputs[3], accelerometer.I2CResponse);
            graph.Connect(lcd.LCDCommands, thingOut.Inputs[4]);
            graph.Connect(trigger.Outputs[0], thingOut.Inputs[5]);

            var results = graph.Validate();
            Console.WriteLine("Validation: " + results.Count + " result(s)");
            foreach (var result in results)
                Console.WriteLine("  block " + result.BlockId + " " + result.Type + ": " + result.Message);
            graph.Deploy(true, null);
            // Casts the first control of the first group in Init; data of another type throws
            // InvalidCastException.
            var config = (SpikeDriconfInputI2c)((SpikeDriconf)accelerometer.Init.Seq[0].CtrlMsgs[0].Data).Data;
            Console.WriteLine("Accelerometer driver configuration: slave 0x" + config.SlaveAddress.ToString("X2") + ", register 0x" + config.RegisterAddress.ToString("X2") + ", " + config.Length + " bytes");

            // The router matches handlers by exact event type and calls them synchronously from
            // TriggerEvent, here inside ThingOut's Solve.
            YEventRouter.EventRouter.AddEventHandler<PortUpdateMessage>((sender, msg) =>
                Console.WriteLine("  ThingOut -> " + msg.PortKey.PortId + " #" + msg.RevNum + ": " + msg.PortState));

            var saved = new SemaphoreSlim(0);
            var manager = new GraphManager(Residency.Node) { Name = "example" };
            manager.AddLibrarians(new[] { typeof(Obdetra.Logic.BlockLibrary.A2MCU.Librarian) });
            manager.Loader = (GraphManager.GraphLoadRequestData request, out Graph loaded) =>
            {
                loaded = request.GraphKey == graph.GraphKey ? graph : null;
                return loaded != null;
            };
            manager.Saver = request => saved.Release();
            manager.Start();

            void Send(int port, string state)
            {
                Console.WriteLine("Port update " + thing.Ports[port].PortKey.PortId + " = " + state);
                // IoIndex picks the ThingIn output that the state is written to.
                manager.RequestExternalGraphAction(thingIn.BlockKey, new PortUpdateMessage() { PortKey = thing.Ports[port].PortKey, PortState = state, IoIndex = port });
                // Wait returns false after 5 seconds; that result is ignored, so the next update
                // goes out anyway.
                saved.Wait(TimeSpan.FromSeconds(5));
            }

            Send(0, "Hello");
            Send(1, "255,0,128");
            // This output is an int, so the state is JSON-deserialized and "6" becomes 6.
            Send(2, "6");
            // The device and register match the trigger's configuration.
            Send(3, new I2CCommand() { devaddress = 0x4A, register = 0x16, value = new byte[] { 60 } }.ToJSON());
            Console.WriteLine("  Proximity: " + proximity.ProxiOut.Value);
            Send(3, new I2CCommand() { devaddress = 0x10, register = 0x02, value = new byte[] { 0x00, 0x40, 0x00, 0x00, 0x00, 0xC0 } }.ToJSON());
            Console.WriteLine("  Acceleration (g): X " + accelerometer.AccelerationX.Value + ", Y " + accelerometer.AccelerationY.Value + ", Z " + accelerometer.AccelerationZ.Value);

            manager.Stop();
        }
    }
}
