/*
 * Emits a single I2C read request, serialized as a one-element JSON list, whenever the byte-length
 * input is touched. Device and register addresses come from their inputs when wired, otherwise
 * from the configured fields. Validate, through A2mcuDriverOut, records the ThingKey of each
 * ThingOut on the output and raises an error when there is none. It then warns when ByteLength is
 * unwired, since Solve does nothing without it.
 */
using System;
using System.Collections.Generic;
using Obdetra.API.Plegma;
using Obdetra.Logic.Descriptors;

namespace Obdetra.Logic.Blocks.A2MCU
{
    /// <summary>
    /// This block triggers an I2C read of "ByteLength" bytes from the peripheral thing that it drives.
    /// 
    /// Peripherals that will be driven by this block should read "ByteLength" bytes from their I2C servant
    /// if they receive the following command through their ThingIn:
    /// {"DeviceAddress":uint, "RegisterAddress" : uint, "ByteLength" : "uint"}
    /// </summary>
    [MinAcctLevel(eObdetraAccountAccessLevel.NooBee)]
    [UIBasicInfo(IsVisible = true, FriendlyName = "I2CReadTrigger", StencilCategory = UIStencilCategory.A2MCU_Driver_Library, Description = "Triggers a read from any I2C peripheral", FriendlyImageSource = @"/Content/img/icons/Generic/lightning.png")]
    public class I2CReadTrigger : A2mcuDriverOut
    {

        #region InputIOs

        /// <summary>
        /// Optional; when wired, its value overrides DeviceAddressConfig.
        /// </summary>
        public InputIO DevAddr
        {
            get { return _Inputs[0]; }
        }

        /// <summary>
        /// Optional; when wired, its value overrides RegisterAddressConfig.
        /// </summary>
        public InputIO Register
        {
            get { return _Inputs[1]; }
        }

        /// <summary>
        /// Needed for any output: Solve acts only when this input is connected and touched.
        /// </summary>
        public InputIO ByteLength
        {
            get { return _Inputs[2]; }
        }

        #endregion

        #region Filters
        [UIBasicInfo(IsVisible = true, FriendlyName = "Slave Address", InspectorCategory = UIInspectorCategory.Configuration, Description = "slave I2C device address to read from")]
        public byte DeviceAddressConfig;

        [UIBasicInfo(IsVisible = true, FriendlyName = "Register Address", InspectorCategory = UIInspectorCategory.Configuration, Description = "the address of the register to read")]
        public byte RegisterAddressConfig;

        [NonSerialized]
        [UIBasicInfo(IsVisible = true, FriendlyName = "Description", InspectorCategory = UIInspectorCategory.Description, Description = "")]
        public Markdown MarkDown = new Markdown()
        {
            Value =
@"### __I2C Read Trigger__
                
This block triggers a read from any I2C peripheral. The Devide Address input provides the I2C slave device address to read from. The second input gives the address of the register to read from and the third one specifies the number of bytes to read. 

The Inter-integrated Circuit (I2C) Protocol is a protocol intended to allow multiple 'slave' digital integrated circuits to communicate with one or more 'master' chips. Like the Serial Peripheral Interface (SPI), it is only intended for short distance communications within a single device. It only requires two signal wires to exchange information.
-- - 
*Slave Address filter:*
> Configures the slave I2C device address to read from. 

*Register Address filter:*
> Specifies the address of the register to read from."
        };

        #endregion
        public I2CReadTrigger() : base(3, 1)
        {
            DevAddr.IOType = typeof(int);
            DevAddr.Name = "DeviceAddress";
            DevAddr.Description = "I2C slave address";

            Register.IOType = typeof(int);
            Register.Name = "Register";
            Register.Description = "Register address";

            ByteLength.IOType = typeof(int);
            ByteLength.Name = "BytesToRead";
            ByteLength.Description = "Bytes to read";

            Commands.Name = "List of I2C Commands";
            Commands.Description = "set of pairs <register-value>";
        }

        public override void Validate(List<BuildValidationResult> ResultOutput)
        {
            base.Validate(ResultOutput);

            if (!ByteLength.IsConnected)
                ResultOutput.Add(new BuildValidationResult(BlockKey.BlockId, BuildValidationResult.ResultType.Warning, "ByteLength input needs to be connected"));
        }

        protected override IEnumerable<BlockState> Solve()
        {
            // A touch on DevAddr or Register alone sends nothing; only a ByteLength touch produces
            // a new request.
            if (ByteLength.IsConnected && ByteLength.IsTouched)
            {
                // The length cast assumes a boxed int; the addresses may arrive as int or byte.
                var byteLength = (int)ByteLength.Value;
                // Convert.ToByte throws OverflowException for values outside 0 to 255, so a wired
                // address must fit in one byte.
                byte devAddrVal = (DevAddr.IsConnected) ? Convert.ToByte(DevAddr.Value) : DeviceAddressConfig;
                byte regAddrVal = (Register.IsConnected) ? Convert.ToByte(Register.Value) : RegisterAddressConfig;
                // A read carries no payload: IsWrite is false, value is null and ReadLength holds
                // the requested byte count.
                var readCmd = new I2CCommand()
                {
                    devaddress = devAddrVal,
                    register = regAddrVal,
                    IsWrite = false,
                    ReadLength = byteLength,
                    value = null
                };
                // Replaces the previous output with a list holding only this request.
                Commands.Value = new List<I2CCommand>() { readCmd }.ToJSON();
            }
            yield return BlockState.Clean;
        }
    }

    /// <summary>
    /// Plain holder pairing a control type with one field for a JSON text payload and one for a raw
    /// byte payload.
    /// </summary>
    public class CtrlMsg
    {
        public eA2mcuCtrlType Type;
        public string JsonData;
        public byte[] BinaryData;
    }
}
