/*
 * Checks the property descriptors that blocks give an inspector, with the MAX44000 proximity
 * driver as the sample block. One test reads what GenerateDescriptors and BlockDescriptor produce.
 * One merges a changed copy into a PropertyDescriptor with Update. One reorders hand-made
 * categories and fields with OrderByUIInspectorCategory. The two helpers build those hand-made
 * entries and set only the members the tests read.
 */
using System.Collections.Generic;
using System.Linq;
using Obdetra.Logic;
using Obdetra.Logic.Blocks.A2MCU.Drivers;
using Obdetra.Logic.Descriptors;
using Xunit;

namespace Obdetra.Logic.Tests
{
    public class DescriptorTests
    {
        /// <summary>
        /// Name is set equal to MemberName, so a field can be found by either; Value and IsDynamic
        /// default to null and false.
        /// </summary>
        private static PropertyFieldDescriptor Field(int Category, string Member, object Value = null, bool IsDynamic = false)
        {
            return new PropertyFieldDescriptor() { CategoryIndex = Category, MemberName = Member, Name = Member, Value = Value, IsDynamic = IsDynamic };
        }

        private static PropertyCategoryDescriptor Category(int Index, string Name, bool IsDynamic = false)
        {
            return new PropertyCategoryDescriptor() { Index = Index, Name = Name, IsDynamic = IsDynamic };
        }

        [Fact]
        public void GenerateDescriptorsDescribesADriverForTheInspector()
        {
            var block = new ProximityMax44000();
            // Assert.Single also checks that the driver produces exactly one descriptor for the
            // request.
            var descriptor = Assert.Single(block.GenerateDescriptors(new Block.GenerateDescriptorsRequest()));

            Assert.Equal(("Proximity Sensor (MAX44000)", UIStencilCategory.A2MCU_Driver_Library, "/Content/img/icons/Generic/thing-proximity.png"), (descriptor.FriendlyName, descriptor.StencilCategory, descriptor.FriendlyImageSource));
            Assert.Equal("Reads and decodes proximity data from the I2C bus", descriptor.Description);
            var properties = descriptor.Properties;
            Assert.Equal(new[] { "Appearance", "Configuration" }, properties.Categories.Select(c => c.Name));
            // Fields come in category order: the two members of category 0 (Appearance), then the
            // three configuration members.
            Assert.Equal(new[] { "Name", "Description", "DeviceAddressConfig", "RegisterAddressConfig", "LedDrv" }, properties.Fields.Select(f => f.MemberName));
            var ledDrv = properties.Fields.Last();
            // LedDrv is a read-only enum field in category 1, and its value is the enum member's
            // name, not a number.
            Assert.Equal((1, "LED Driver", PropertyEditType.Enum, (object)"LED_DRV_50", true), (ledDrv.CategoryIndex, ledDrv.Name, ledDrv.Type, ledDrv.Value, ledDrv.Readonly));
            Assert.Equal(new[] { "LED_DRV_DISABLE", "LED_DRV_20", "LED_DRV_50", "LED_DRV_110" }, (string[])ledDrv.Options);

            // With the second argument true, the block descriptor holds a single dynamic MarkDown
            // help field whose text begins with the friendly name as a bold heading.
            var help = Assert.Single(new BlockDescriptor(block, true).Properties.Fields);
            Assert.Equal(("MarkDown", PropertyEditType.MarkDown, true), (help.MemberName, help.Type, help.IsDynamic));
            Assert.StartsWith("### __Proximity Sensor (MAX44000)__", (string)help.Value);
        }

        [Fact]
        public void UpdateMergesANewerDescriptorOrChangesNothing()
        {
            var current = new PropertyDescriptor(new ProximityMax44000());
            var newer = new PropertyDescriptor(new ProximityMax44000());
            // newer drops the Appearance category and its two fields, changes LedDrv, and adds
            // category 2 with a field Pin.
            newer.Categories.RemoveAt(0);
            newer.Fields.RemoveAll(f => f.CategoryIndex == 0);
            newer.Fields.Single(f => f.MemberName == "LedDrv").Value = "LED_DRV_20";
            newer.Categories.Add(Category(2, "Hardware_Configuration"));
            newer.Fields.Add(Field(2, "Pin"));

            // Update returns true when it changes something; current then has newer's categories
            // and fields in newer's order, with LedDrv's new value at index 2.
            Assert.True(current.Update(newer));
            Assert.Equal(new[] { "Configuration", "Hardware_Configuration" }, current.Categories.Select(c => c.Name));
            Assert.Equal(new[] { "DeviceAddressConfig", "RegisterAddressConfig", "LedDrv", "Pin" }, current.Fields.Select(f => f.MemberName));
            Assert.Equal("LED_DRV_20", current.Fields[2].Value);

            // A descriptor with no fields and one new category is not merged: Update returns
            // false, and current keeps its four fields and two categories.
            var empty = new PropertyDescriptor();
            empty.Categories.Add(Category(3, "Description"));
            Assert.False(current.Update(empty));
            Assert.Equal(4, current.Fields.Count);
            Assert.Equal(2, current.Categories.Count);
        }

        [Fact]
        public void OrderByUIInspectorCategoryReindexesByNameAndDropsDynamicEntries()
        {
            var descriptor = new PropertyDescriptor();
            // The indexes are out of order, and Live is a dynamic category; the field Live belongs
            // to it, and the field Dynamic is itself dynamic.
            descriptor.Categories.AddRange(new[] { Category(3, "Configuration"), Category(1, "Appearance"), Category(0, "Description"), Category(7, "Live", true) });
            descriptor.Fields.AddRange(new[] { Field(0, "Help"), Field(1, "Style"), Field(3, "Address"), Field(7, "Live"), Field(3, "Dynamic", IsDynamic: true) });

            // Categories are sorted by name and given new indexes, and each field follows its
            // category: Style moves from 1 to 0 with Appearance, and Address from 3 to 1 with
            // Configuration. The dynamic category, the field in it and the dynamic field are
            // dropped.
            descriptor.OrderByUIInspectorCategory();

            Assert.Equal(new[] { (0, "Appearance"), (1, "Configuration"), (3, "Description") }, descriptor.Categories.Select(c => (c.Index, c.Name)));
            Assert.Equal(new[] { (0, "Style"), (1, "Address"), (3, "Help") }, descriptor.Fields.Select(f => (f.CategoryIndex, f.MemberName)));
        }
    }
}
