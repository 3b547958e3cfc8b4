/*
 * Turns a text string and a comma-separated colour string into a JSON list of I2C write commands
 * for two devices, one at RGBAddress for colour and one at LCDAddress for text. Validate, through
 * A2mcuDriverOut, records the ThingKey of each ThingOut wired to the single output and raises an
 * error when there is none, then warns when neither input is wired. Solve runs when either input
 * is touched. It builds the colour group first and the text group after, each only for a non-empty
 * dirty input, and writes the serialized list to LCDCommands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obdetra.API.Plegma;
using Obdetra.Logic.Descriptors;

namespace Obdetra.Logic.Blocks.A2MCU.Drivers.LCD
{
    [MinAcctLevel(eObdetraAccountAccessLevel.NooBee)]
    [UIBasicInfo(IsVisible = true, FriendlyName = "LCDDriver", StencilCategory = UIStencilCategory.A2MCU_Driver_Library, Description = "Configures and drives an I2C LCD thing", FriendlyImageSource = @"/Content/img/icons/Generic/lcd-icon.png")]
    public class GrovePi2x16LCDDriver : A2mcuDriverOut
    {
        #region InputsOutputs

        /// <summary>
        /// Input 0, read as a string in Solve; a non-empty dirty value produces the text command
        /// group.
        /// </summary>
        public InputIO Text
        {
            get { return _Inputs[0]; }
        }

        /// <summary>
        /// Input 1, expected as comma-separated numbers, one per colour register, e.g. "255,0,128".
        /// </summary>
        public InputIO Color
        {
            get { return _Inputs[1]; }
        }

        /// <summary>
        /// Output 0, exposed through the base Commands property so A2mcuDriverOut.Validate inspects
        /// this same IO.
        /// </summary>
        public OutputIO LCDCommands
        {
            get { return Commands; }
        }

        #endregion

        #region Filters
        [UIBasicInfo(IsVisible = true, FriendlyName = "Device RGB Address", InspectorCategory = UIInspectorCategory.Configuration, Description = "specify the rgb device address of lcd")]
        public byte RGBAddress = 0b_1100010;

        [UIBasicInfo(IsVisible = true, FriendlyName = "Device LCD Address", InspectorCategory = UIInspectorCategory.Configuration, Description = "specify the text device address of lcd")]
        public byte LCDAddress = 0b_0111110;

        [UIBasicInfo(IsVisible = false, FriendlyName = "TextRegister", InspectorCategory = UIInspectorCategory.Configuration, Description = "Prescaled Text Register")]
        public byte TextRegister = 0b_01000000;

        [UIBasicInfo(IsVisible = false, FriendlyName = "ColorRegisters", InspectorCategory = UIInspectorCategory.Configuration, Description = "Prescaled Color Register")]
        public byte[] RgbRegisters = new byte[] { 0x04, 0x03, 0x02 };

        [NonSerialized]
        [UIBasicInfo(IsVisible = true, FriendlyName = "Description", InspectorCategory = UIInspectorCategory.Description, Description = "")]
        public Markdown MarkDown = new Markdown
        {
            Value =
@"### __LCD Driver__
                
This block configures and drives an I2C LCD thing. The text that will be displayed on lcd as well as the rgb value on it (backlight) are the inputs of the block. As an output, the block provides a set of pairs <register-value> being driven to an I2C bus.

The Inter-integrated Circuit (I2C) Protocol is a protocol intended to allow multiple 'slave' digital integrated circuits to communicate with one or more 'master' chips. Like the Serial Peripheral Interface (SPI), it is only intended for short distance communications within a single device. It only requires two signal wires to exchange information.
-- - 
*Device RGB Address:*
> Determines the rgb device address of lcd. 

*Device LCD Address:*
> Specifies the text device address of lcd."
        };

        #endregion

        /// <summary>
        /// base(2, 1) allocates the two inputs and the one output that the IO properties index
        /// into; all three carry strings.
        /// </summary>
        public GrovePi2x16LCDDriver()
          : base(2, 1)
        {
            Text.IOType = typeof(string);
            Text.Name = "Text";
            Text.Description = "text will be displayed on lcd";

            Color.IOType = typeof(string);
            Color.Name = "Rgb Value";
            Color.Description = "set the rgb value on lcd";

            LCDCommands.Name = "List of I2C Commands";
            LCDCommands.Description = "set of pairs <register-value>";
            LCDCommands.IOType = typeof(string);
        }

        public override void Validate(List<BuildValidationResult> ResultOutput)
        {
            base.Validate(ResultOutput);

            // Only a warning: a block with just one wired input still produces commands for that
            // input.
            if (!Color.IsConnected && !Text.IsConnected)
                ResultOutput.Add(new BuildValidationResult(BlockKey.BlockId, BuildValidationResult.ResultType.Warning, "both inputs unconnected in LCD driver"));

        }

        /// <summary>
        /// Always yields Clean; LCDCommands is reassigned only when an input is touched, so
        /// otherwise it keeps its previous value.
        /// </summary>
        protected override IEnumerable<BlockState> Solve()
        {

            var lcdCommands = new List<I2CCommand>();
            var txt = (string)Text.Value;
            var color = (string)Color.Value;

            // When an input is touched but neither group qualifies below, an empty list is still
            // serialized and assigned.
            if (Color.IsTouched || Text.IsTouched)
            {
                // Each group has its own IsDirty check, so one group can be emitted while the
                // other is skipped.
                if (!string.IsNullOrEmpty(color) && Color.IsDirty)
                {
                    // -----------Color Commands--------------
                    var rgb = color.Split(',');

                    // Index into RgbRegisters, advanced once per emitted component.
                    int i = 0;
                    // Fixed three-write preamble to registers 0x0, 0x1 and 0x08, added in this
                    // order before any component value.
                    var rgb1 = new I2CCommand()
                    {
                        devaddress = RGBAddress,
                        register = 0x0,
                        value = new byte[] { 0b00000000 },
                        IsWrite = true,
                        ReadLength = 0
                    };

                    lcdCommands.Add(rgb1);
                    var rgb2 = new I2CCommand()
                    {
                        devaddress = RGBAddress,
                        register = 0x1,
                        value = new byte[] { 0b00000000 },
                        IsWrite = true,
                        ReadLength = 0
                    };
                    lcdCommands.Add(rgb2);
                    var rgb3 = new I2CCommand()
                    {
                        devaddress = RGBAddress,
                        register = 0x08,
                        value = new byte[] { 0xAA },
                        IsWrite = true,
                        ReadLength = 0
                    };
                    lcdCommands.Add(rgb3);

                    // Trace for "255,0,128": 255 goes to register 0x04, 0 to 0x03 and 128 to 0x02;
                    // a fourth component is dropped by the break, and a shorter list just emits
                    // fewer writes.
                    foreach (var r in rgb)
                    {
                        // The ParseToByte result is widened to short, so BitConverter.GetBytes
                        // yields two bytes in machine byte order for each register write.
                        var cmd = new I2CCommand()
                        {
                            devaddress = RGBAddress,
                            register = RgbRegisters[i],
                            value = BitConverter.GetBytes((short)r.ParseToByte()),
                            IsWrite = true,
                            ReadLength = 0
                        };

                        lcdCommands.Add(cmd);

                        i++;

                        if (i >= RgbRegisters.Length)
                            break;
                    }

                }

                // -----------Text Commands--------------
                if (!string.IsNullOrEmpty(txt) && Text.IsDirty)
                {
                    // Three fixed writes to register 0x80 (values 0x01, 0x28, 0x0C), in this
                    // order, precede the text bytes.
                    var clearTxt = new I2CCommand()
                    {
                        devaddress = LCDAddress,
                        register = 0b10000000,
                        value = new byte[] { 0b00000001 },
                        IsWrite = true,
                        ReadLength = 0
                    };

                    lcdCommands.Add(clearTxt);

                    var func = new I2CCommand()
                    {
                        devaddress = LCDAddress,
                        register = 0b10000000,
                        value = new byte[] { 0b00101000 },
                        IsWrite = true,
                        ReadLength = 0
                    };

                    lcdCommands.Add(func);

                    var onOff = new I2CCommand()
                    {
                        devaddress = LCDAddress,
                        register = 0b10000000,
                        value = new byte[] { 0b00001100 },
                        IsWrite = true,
                        ReadLength = 0
                    };

                    lcdCommands.Add(onOff);
                    // The whole string goes out in one command to TextRegister, with no length
                    // limit applied here.
                    var VLine1Txt = new I2CCommand()
                    {
                        devaddress = LCDAddress,
                        register = TextRegister,
                        value = GetBytes(txt),
                        IsWrite = true,
                        ReadLength = 0
                    };

                    lcdCommands.Add(VLine1Txt);

                }
                // When both groups are present, the colour commands come before the text commands
                // in the serialized list.
                LCDCommands.Value = lcdCommands.ToJSON();
            }
            yield return BlockState.Clean;
        }

        /// <summary>
        /// Encoding.ASCII gives one byte per character and replaces any non-ASCII character with
        /// '?'.
        /// </summary>
        public static byte[] GetBytes(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

    }
}
