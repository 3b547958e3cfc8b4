/*
 * Decodes three-axis acceleration from six-byte I2CCommand responses and configures the driving
 * thing to poll for them. Validate, through A2mcuDriverIn, records the driving thing's key.
 * OnDeploy then computes the scale factor from Range and BitsPerAxis and builds an Init sequence
 * that asks that thing to read six bytes periodically, so Validate must run before OnDeploy. Solve
 * accepts matching responses only and converts each low-byte-first pair into a g value; until
 * OnDeploy runs, the scale factor is 0 and every output is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdetra.API.Plegma;
using Obdetra.API.Spike;
using Obdetra.Logic.Descriptors;

namespace Obdetra.Logic.Blocks.A2MCU.Drivers.Sensors.I2C
{
    [MinAcctLevel(eObdetraAccountAccessLevel.NooBee)]
    [UIBasicInfo(IsVisible = true, FriendlyName = "Accelerometer (BMA2x2)", StencilCategory = UIStencilCategory.A2MCU_Driver_Library, Description = "Reads and decodes accelerometer data from the I2C bus", FriendlyImageSource = @"/Content/img/icons/Generic/accelerometer.jpg")]
    public class AccelerometerBma2x2 : A2mcuDriverIn
    {
        #region Inputs and Outputs
        /// <summary>
        /// Input 0, fed I2CCommand values by the thing that A2mcuDriverIn.Validate identifies.
        /// </summary>
        public InputIO I2CResponse
        {
            get { return _Inputs[0]; }
        }

        /// <summary>
        /// Outputs 0 to 2 take response byte pairs 0-1, 2-3 and 4-5 respectively.
        /// </summary>
        public OutputIO AccelerationX
        {
            get { return _Outputs[0]; }
        }

        public OutputIO AccelerationY
        {
            get { return _Outputs[1]; }
        }

        public OutputIO AccelerationZ
        {
            get { return _Outputs[2]; }
        }


        #endregion

        #region Filters
        [UIBasicInfo(IsVisible = true, FriendlyName = "Slave Address filter", InspectorCategory = UIInspectorCategory.Configuration, Description = "slave I2C device address to read from")]
        public byte DeviceAddressConfig = 0x10;

        [UIBasicInfo(IsVisible = true, FriendlyName = "Register Address filter", InspectorCategory = UIInspectorCategory.Configuration, Description = "the address of the register to read from")]
        public byte RegisterAddressConfig = 0x2;

        [UIBasicInfo(IsVisible = true, FriendlyName = "Accelerometer Range", InspectorCategory = UIInspectorCategory.Configuration, IsReadonly = true, Description = "The range to configure the accelerometer at, in g's")]
        public byte Range = 0x4;

        [UIBasicInfo(IsVisible = true, FriendlyName = "Bits per axis", InspectorCategory = UIInspectorCategory.Configuration, IsReadonly = true, Description = "The length of each axis sample in bits")]
        public byte BitsPerAxis = 0x0C;

        [NonSerialized]
        [UIBasicInfo(IsVisible = true, FriendlyName = "Description", InspectorCategory = UIInspectorCategory.Description, Description = "")]
        public Markdown MarkDown = new Markdown
        {
            Value =
@"### __Accelerometer (BMA2x2)__
                
This block receives accelerometer data from an I2C bus in its input and decodes them. The three outputs of the block provide information about the acceleration on the X, Y and Z axis respectively.

-- - 
*Slave Address filter:*
> Configures the slave I2C device address to read from. 

*Register Address filter:*
> Specifies the address of the register to read from.

*Accelerometer Range:*
> Configures the range of the accelerometer in g's. Specifically, determines the range of forces the accelerometer can measure. Typically, the smaller the range, the more sensitive the readings will be from the accelerometer.

*Bits per axis:*
> Determines the length of each axis sample in bits."
        };

        #endregion

        /// <summary>
        /// Scale from counts to g, set only in OnDeploy and 0 until then.
        /// </summary>
        private float _multiplier;

        public AccelerometerBma2x2() : base(1, 3)
        {
            I2CResponse.IOType = typeof(I2CCommand);
            I2CResponse.Name = "I2C Response";
            I2CResponse.Description = "Response from the I2C bus";

            AccelerationX.Name = "X";
            AccelerationX.Description = "Acceleration on the X axis";
            AccelerationX.IOType = typeof(float);

            AccelerationY.Name = "Y";
            AccelerationY.Description = "Acceleration on the Y axis";
            AccelerationY.IOType = typeof(float);

            AccelerationZ.Name = "Z";
            AccelerationZ.Description = "Acceleration on the Z axis";
            AccelerationZ.IOType = typeof(float);
        }

        public override void Validate(List<BuildValidationResult> resultOutput)
        {
            base.Validate(resultOutput);
            if (!I2CResponse.IsConnected)
                resultOutput.Add(new BuildValidationResult(BlockKey.BlockId, BuildValidationResult.ResultType.Warning, "I2C Response input needs to be connected"));
        }

        /// <summary>
        /// Uses the first recorded ThingKey; with no key, Init is left unchanged and no
        /// configuration is built.
        /// </summary>
        public override void OnDeploy(bool isFirstDeploy, object User)
        {
            _multiplier = GetMultiplier();
            var drivingThingKey = DrivingThingKeys.FirstOrDefault();

            if (drivingThingKey != null)
            {
                // One sequence step holding one control message: a driver configuration asking the
                // thing to read 6 bytes from RegisterAddressConfig on DeviceAddressConfig every
                // 500 ms, matching the six bytes that Solve requires.
                Init = new A2mcuSequencedCommands()
                {
                    Seq = new A2mcuConcurrentCommands[] {
                        new A2mcuConcurrentCommands() {
                            CtrlMsgs = new A2mcuCtrl[] {
                                new A2mcuCtrl() {
                                    Type = eA2mcuCtrlType.D2A_DriverConfig,
                                    BlockKey = BlockKey,
                                    ThingKey = drivingThingKey,
                                    Data = new SpikeDriconf()
                                    {
                                        Type = eSpikeDriconfTypes.InputI2c,
                                        Data = new SpikeDriconfInputI2c() {
                                            IrqId = 0,
                                            SamplingPeriodMs = 500u,
                                            RegisterAddress = RegisterAddressConfig,
                                            SlaveAddress = DeviceAddressConfig,
                                            Length = 6
                                        },
                                    },
                                }
                            }
                        }
                    }
                };
            }
        }

        protected override IEnumerable<BlockState> Solve()
        {
            if (I2CResponse.IsTouched)
            {
                I2CCommand i2cCommand = null;
                try
                {
                    if (I2CResponse.Value != null)
                    {
                        i2cCommand = I2CResponse.Value as I2CCommand;
                    }
                }
                catch (Exception e)
                {
                    DebugEx.TraceErrorException(e);
                    //Thing was not using I2CCommand protocol probably
                }
                // Fewer than six bytes, another address or another register leave all three
                // outputs unchanged.
                if (i2cCommand != null && i2cCommand.value.Length >= 6 && i2cCommand.devaddress == DeviceAddressConfig && i2cCommand.register == RegisterAddressConfig)
                {
                    // Index 1 is the high byte and index 0 the low byte of each axis pair.
                    AccelerationX.Value = GetGValue(i2cCommand.value[1], i2cCommand.value[0]);
                    AccelerationY.Value = GetGValue(i2cCommand.value[3], i2cCommand.value[2]);
                    AccelerationZ.Value = GetGValue(i2cCommand.value[5], i2cCommand.value[4]);
                }
            }
            yield return BlockState.Clean;
        }

        /// <summary>
        /// The sbyte cast sign-extends the high byte before the low byte is joined, and the
        /// arithmetic shift drops the low padding bits. E.g. msb 0x7F, lsb 0xF0 gives 0x7FF0 =
        /// 32752, &gt;&gt; 4 = 2047; msb 0x80, lsb 0x00 gives -32768, &gt;&gt; 4 = -2048.
        /// </summary>
        public int GetIntValue(byte msb, byte lsb)
        {
            int val = (sbyte)msb << 8 | lsb;
            int shift = 16 - BitsPerAxis;

            return val >> shift;
        }

        private float GetMultiplier()
        {
            // Divides Range by 2^(BitsPerAxis-1), the count span of one sign; 2047 counts then
            // give about 3.998 g and -2048 counts give -4 g.
            return (float)Range / (1 << (BitsPerAxis - 1));
        }

        public float GetGValue(int val)
        {
            return _multiplier * val;
        }

        /// <summary>
        /// Combines decoding and scaling, so it depends on OnDeploy having set _multiplier.
        /// </summary>
        public float GetGValue(byte msb, byte lsb)
        {
            return GetGValue(GetIntValue(msb, lsb));
        }
    }
}
