// Stand-in for the maker's API (Spike): an MCU driver configuration.
namespace Obdetra.API.Spike
{
    public enum eSpikeDriconfTypes
    {
        InputI2c,
    }

    public class SpikeDriconf
    {
        public eSpikeDriconfTypes Type;
        public object Data;
    }

    /// <summary>Periodic I2C read of Length bytes from a register of a slave.</summary>
    public class SpikeDriconfInputI2c
    {
        public int IrqId;
        public uint SamplingPeriodMs;
        public byte RegisterAddress;
        public byte SlaveAddress;
        public int Length;
    }
}
