/*
 * Decodes proximity readings that arrive as I2CCommand responses from a thing and publishes one
 * adjusted byte. Validate, through A2mcuDriverIn, records the ThingKey of the thing block feeding
 * the single input and raises an error when there is none, then warns when that input is unwired.
 * Solve accepts only a response whose device address and register match the configured filters and
 * that carries at least one byte. It passes the first byte through GetAdjustedValue, whose lookup
 * table is chosen by LedDrv. A response that fails any check leaves ProxiOut unchanged.
 */
using System;
using System.Collections.Generic;
using Obdetra.API.Plegma;
using Obdetra.Logic.Descriptors;

namespace Obdetra.Logic.Blocks.A2MCU.Drivers
{
    [MinAcctLevel(eObdetraAccountAccessLevel.NooBee)]
    [UIBasicInfo(IsVisible = true, FriendlyName = "Proximity Sensor (MAX44000)", StencilCategory = UIStencilCategory.A2MCU_Driver_Library, Description = "Reads and decodes proximity data from the I2C bus", FriendlyImageSource = @"/Content/img/icons/Generic/thing-proximity.png")]
    public class ProximityMax44000 : A2mcuDriverIn
    {
        #region I/O

        /// <summary>
        /// Input 0, also the Commands input that A2mcuDriverIn.Validate follows to find the driving
        /// thing.
        /// </summary>
        public InputIO I2CResponse
        {
            get { return _Inputs[0]; }
        }

        /// <summary>
        /// Output 0, set only from GetAdjustedValue.
        /// </summary>
        public OutputIO ProxiOut
        {
            get { return _Outputs[0]; }
        }

        #endregion

        #region Filters
        [UIBasicInfo(IsVisible = true, FriendlyName = "Slave Address filter", InspectorCategory = UIInspectorCategory.Configuration, Description = "slave I2C device address to read from")]
        public byte DeviceAddressConfig = 0x4A;

        [UIBasicInfo(IsVisible = true, FriendlyName = "Register Address filter", InspectorCategory = UIInspectorCategory.Configuration, Description = "the address of the register to read from")]
        public byte RegisterAddressConfig = 0x16;

        /// <summary>
        /// Each member selects one lookup table in GetAdjustedValue; any other numeric value
        /// reaches its default branch and yields 0.
        /// </summary>
        public enum eLedDrv
        {
            LED_DRV_DISABLE = 0x00,
            LED_DRV_20 = 0x02,
            LED_DRV_50 = 0x05,
            LED_DRV_110 = 0x0F
        }

        [UIBasicInfo(IsVisible = true, FriendlyName = "LED Driver", InspectorCategory = UIInspectorCategory.Configuration, IsReadonly = true, Description = "LED Driver")]
        public eLedDrv LedDrv = eLedDrv.LED_DRV_50;

        [NonSerialized]
        [UIBasicInfo(IsVisible = true, FriendlyName = "Description", InspectorCategory = UIInspectorCategory.Description, Description = "")]
        public Markdown MarkDown = new Markdown()
        {
            Value =
@"### __Proximity Sensor (MAX44000)__
                
This block receives proximity data from an I2C bus in its input and decodes them. The proximity value is provided as an output.

-- - 
*Slave Address filter:*
> Configures the slave I2C device address to read from. 

*Register Address filter:*
> Specifies the address of the register to read from.

*LED Driver*
> Selects the light emitting diodes (LEDs) driver."
        };

        #endregion

        /// <summary>
        /// One input carrying I2CCommand values and one byte output.
        /// </summary>
        public ProximityMax44000():base(1,1)
        {
            I2CResponse.IOType = typeof(I2CCommand);
            I2CResponse.Name = "I2C Response";
            I2CResponse.Description = "Response from the I2C bus";

            ProxiOut.Name = "Proximity";
            ProxiOut.Description = "Proximity Value";
            ProxiOut.IOType = typeof(byte);
        }

        public override void Validate(List<BuildValidationResult> ResultOutput)
        {
            base.Validate(ResultOutput);
            // An unwired input gets this warning in addition to the base error, because the base
            // check then finds no driving thing.
            if (!I2CResponse.IsConnected)
                ResultOutput.Add(new BuildValidationResult(BlockKey.BlockId, BuildValidationResult.ResultType.Warning, "I2C Response input needs to be connected"));
        }

        protected override IEnumerable<BlockState> Solve()
        {
            // An untouched input leaves ProxiOut as it was; the method always yields Clean.
            if (I2CResponse.IsTouched)
            {
                I2CCommand i2cCommand = null;
                try
                {
                    if (I2CResponse.Value != null)
                    {
                        // The as-cast turns a value of any other type into null instead of
                        // throwing, and a null result skips decoding below.
                        i2cCommand = I2CResponse.Value as I2CCommand;
                    }
                }
                catch (Exception)
                {
                    //Thing was not using I2CCommand protocol probably
                }
                // All four conditions must hold. E.g. a response from 0x4A, register 0x16, with
                // bytes [60] under LED_DRV_50 outputs 37.
                if (i2cCommand != null && i2cCommand.value.Length >= 1 && i2cCommand.devaddress == DeviceAddressConfig && i2cCommand.register == RegisterAddressConfig)
                {
                    ProxiOut.Value = GetAdjustedValue(i2cCommand.value[0]);
                }
            }

            yield return BlockState.Clean;
        }

        /// <summary>
        /// Maps a raw byte through a descending step table for the current LedDrv, so larger raw
        /// values give smaller outputs and 0 gives the table's largest value. Each table's ranges
        /// run without gaps from 0 to above 250, so every byte falls into exactly one step.
        /// </summary>
        private byte GetAdjustedValue(byte val)
        {

            switch (LedDrv)
            {
                // Disabled drive always outputs 0, whatever the reading.
                case eLedDrv.LED_DRV_DISABLE:
                    return 0;
                // Table from 100 at 0 down to 5 above 250; e.g. 120 falls in (100,150] and gives
                // 15.
                case eLedDrv.LED_DRV_20:
                    if (val == 0)
                    {
                        return 100;
                    }
                    if (val > 0 && val <= 20)
                    {
                        return 30;
                    }
                    if (val > 20 && val <= 50)
                    {
                        return 25;
                    }
                    if (val > 50 && val <= 75)
                    {
                        return 23;
                    }
                    if (val > 75 && val <= 100)
                    {
                        return 20;
                    }
                    if (val > 100 && val <= 150)
                    {
                        return 15;
                    }
                    if (val > 150 && val <= 200)
                    {
                        return 13;
                    }
                    if (val > 200 && val <= 250)
                    {
                        return 10;
                    }
                    if (val > 250)
                    {
                        return 5;
                    }
                    break;
                // Default table, from 100 at 0 down to 10 above 250; e.g. 240 falls in (235,250]
                // and gives 17.
                case eLedDrv.LED_DRV_50:
                    if (val == 0)
                    {
                        return 100;
                    }
                    if (val > 0 && val <= 15)
                    {
                        return 65;
                    }
                    if (val > 15 && val <= 25)
                    {
                        return 55;
                    }
                    if (val > 25 && val <= 50)
                    {
                        return 45;
                    }
                    if (val > 50 && val <= 70)
                    {
                        return 37;
                    }
                    if (val > 70 && val <= 100)
                    {
                        return 32;
                    }
                    if (val > 100 && val <= 150)
                    {
                        return 25;
                    }
                    if (val > 150 && val <= 200)
                    {
                        return 22;
                    }
                    if (val > 200 && val <= 235)
                    {
                        return 21;
                    }
                    if (val > 235 && val <= 250)
                    {
                        return 17;
                    }
                    if (val > 250)
                    {
                        return 10;
                    }
                    break;
                // Table from 140 at 0 down to 20 above 250, with narrow steps below 50; e.g. 30
                // falls in (28,32] and gives 115.
                case eLedDrv.LED_DRV_110:
                    if (val == 0)
                    {
                        return 140;
                    }
                    if (val > 0 && val <= 23)
                    {
                        return 135;
                    }
                    if (val > 23 && val <= 28)
                    {
                        return 125;
                    }
                    if (val > 28 && val <= 32)
                    {
                        return 115;
                    }
                    if (val > 32 && val <= 36)
                    {
                        return 105;
                    }
                    if (val > 36 && val <= 40)
                    {
                        return 95;
                    }
                    if (val > 40 && val <= 45)
                    {
                        return 85;
                    }
                    if (val > 45 && val <= 50)
                    {
                        return 75;
                    }
                    if (val > 50 && val <= 63)
                    {
                        return 65;
                    }
                    if (val > 63 && val <= 88)
                    {
                        return 55;
                    }
                    if (val > 88 && val <= 125)
                    {
                        return 45;
                    }
                    if (val > 125 && val <= 170)
                    {
                        return 35;
                    }
                    if (val > 170 && val <= 245)
                    {
                        return 30;
                    }
                    if (val > 245 && val <= 250)
                    {
                        return 25;
                    }
                    if (val > 250)
                    {
                        return 20;
                    }
                    break;
                // Reached only for an LedDrv value outside the named members.
                default:
                    return 0;
            }

            return 0;
        }
    }
}
