// Stand-in for the maker's API (Plegma A2MCU messages): I2C commands and driver controls.
namespace Obdetra.API.Plegma
{
    public class I2CCommand
    {
        public byte devaddress;
        public byte register;
        public bool IsWrite;
        public int ReadLength;
        public byte[] value;
    }

    public enum eA2mcuCtrlType
    {
        D2A_DriverConfig,
    }

    public class A2mcuCtrl
    {
        public eA2mcuCtrlType Type;
        public BlockKey BlockKey;
        public ThingKey ThingKey;
        public object Data;
    }

    /// <summary>Controls sent together.</summary>
    public class A2mcuConcurrentCommands
    {
        public A2mcuCtrl[] CtrlMsgs;
    }

    /// <summary>Groups of controls sent one after another.</summary>
    public class A2mcuSequencedCommands
    {
        public A2mcuConcurrentCommands[] Seq;
    }
}
