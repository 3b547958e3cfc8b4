/*
 * Builds, by reflection, an inspector description of a Block: every visible public field or
 * property tagged with UIBasicInfoAttribute becomes a PropertyFieldDescriptor, grouped under
 * PropertyCategoryDescriptor entries whose Index is the UIInspectorCategory value. The constructor
 * runs Init, which uses FromTypeToEditType, ToBrowser and the option helpers to turn each member's
 * type and value into an editor kind, a browser-ready value and a choice list. A descriptor covers
 * either the dynamic members (Hardware_Configuration and Description) or the other categories, and
 * each entry records which through IsDynamic. Update merges another descriptor into this one after
 * calling OrderByUIInspectorCategory, which drops dynamic entries through
 * _ValidateCategoriesAndFields and re-derives indices from category names. Fields and Categories
 * are linked only by that integer index, so a change to one must be mirrored in the other.
 */
namespace Obdetra.Logic.Descriptors
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Globalization;

    using Newtonsoft.Json;

    using Obdetra;
    using Obdetra.API.Plegma;

    /// <summary>
    /// Editor kinds a member can be shown with; FromTypeToEditType picks among Number, Text, Color,
    /// Toggle, StringList, NumberList, OptionsList, MarkDown, Tags and Enum.
    /// </summary>
    public enum PropertyEditType
    {
        Number,
        Text,
        TextArea,
        Range,
        Color,
        Toggle,
        StringList,
        NumberList,
        Enum,
        OptionsList,
        MarkDown,
        Tags,
        Port,
        Select,
        Object,
        Config
    }

    public class PropertyDescriptor
    {
        /// <summary>
        /// Flat list of editable entries; each links to its category only through CategoryIndex,
        /// which must equal some Categories entry's Index, and Init and OrderByUIInspectorCategory
        /// leave it sorted by that index.
        /// </summary>
        [DB_IgnoreIfDefault, DB_IgnoreIfEmpty]
        public List<PropertyFieldDescriptor> Fields;
        /// <summary>
        /// One entry per category present; Index holds the UIInspectorCategory integer value and is
        /// what fields point at.
        /// </summary>
        [DB_IgnoreIfDefault, DB_IgnoreIfEmpty]
        public List<PropertyCategoryDescriptor> Categories;

        /// <summary>
        /// Keyed by exact runtime type, so lookups ignore base types and interfaces: a long, a
        /// derived class or an IList&lt;string&gt; is not found and falls through to the enum test
        /// or Text.
        /// </summary>
        [JsonIgnore]
        private static Dictionary<Type, PropertyEditType> EditTypeMapping;
        /// <summary>
        /// Fills the mapping once, before the class is first used; nothing in this class changes it
        /// afterwards.
        /// </summary>
        static PropertyDescriptor()
        {
            EditTypeMapping = new Dictionary<Type, PropertyEditType>();
            EditTypeMapping.Add(typeof(string),             PropertyEditType.Text);
            EditTypeMapping.Add(typeof(int),                PropertyEditType.Number);
            EditTypeMapping.Add(typeof(float),              PropertyEditType.Text);
            EditTypeMapping.Add(typeof(Double),             PropertyEditType.Number);
            EditTypeMapping.Add(typeof(Int16),              PropertyEditType.Number);
            EditTypeMapping.Add(typeof(Color),              PropertyEditType.Color);
            EditTypeMapping.Add(typeof(bool),               PropertyEditType.Toggle);
            EditTypeMapping.Add(typeof(string[]),           PropertyEditType.StringList);
            EditTypeMapping.Add(typeof(int[]),              PropertyEditType.NumberList);
            EditTypeMapping.Add(typeof(List<string>),       PropertyEditType.StringList);
            EditTypeMapping.Add(typeof(List<int>),          PropertyEditType.NumberList);
            EditTypeMapping.Add(typeof(List<Double>),       PropertyEditType.NumberList);
            EditTypeMapping.Add(typeof(OptionsList),        PropertyEditType.OptionsList);
            EditTypeMapping.Add(typeof(Markdown),           PropertyEditType.MarkDown);
            EditTypeMapping.Add(typeof(HashSet<string>),    PropertyEditType.Tags);
        }

        /// <summary>
        /// Both lists start empty and non-null, so Init, Update and the validation pass can add or
        /// remove without null checks.
        /// </summary>
        public PropertyDescriptor()
        {
            Fields = new List<PropertyFieldDescriptor>();
            Categories = new List<PropertyCategoryDescriptor>();
        }

        /// <summary>
        /// Init calls block.GetType(), so a null block ends in a NullReferenceException there;
        /// OnlyDynamicFields chooses which part of the visible members is described.
        /// </summary>
        public PropertyDescriptor(Block block, bool OnlyDynamicFields = false)
            : this()
        {
            DebugEx.Assert(block != null, "Tried to instantiate PropertyModelView with null block object");
            Init(block, OnlyDynamicFields);
        }


        private void Init(Block block, bool OnlyDynamicFields = false)
        {
            // Uses the runtime type, so members a derived block adds are found too; GetFields and
            // GetProperties without binding flags return public members only, static ones
            // included.
            var type = block.GetType();

            //retrieve all fields (from properties or fields), that have the UIBasicInfo attribute defined.
            IEnumerable<FieldInfo> UIDynamicFieldInfo;
            IEnumerable<PropertyInfo> UIDynamicPropertyInfo;

            // The two branches are complements over visible members: true keeps only
            // Hardware_Configuration and Description, false keeps every other category, so
            // describing a block once with each flag covers each visible member exactly once.
            if (OnlyDynamicFields)
            {
                UIDynamicFieldInfo = type.GetFields().Where(x => x.IsDefined(typeof(UIBasicInfoAttribute), true)).Where(x => x.GetCustomAttribute<UIBasicInfoAttribute>(true).IsVisible && (x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory == UIInspectorCategory.Hardware_Configuration || x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory == UIInspectorCategory.Description));
                UIDynamicPropertyInfo = type.GetProperties().Where(x => x.IsDefined(typeof(UIBasicInfoAttribute), true)).Where(x => x.GetCustomAttribute<UIBasicInfoAttribute>(true).IsVisible && (x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory == UIInspectorCategory.Hardware_Configuration || x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory == UIInspectorCategory.Description));
            }
            else
            {
                UIDynamicFieldInfo = type.GetFields().Where(x => x.IsDefined(typeof(UIBasicInfoAttribute), true)).Where(x => x.GetCustomAttribute<UIBasicInfoAttribute>(true).IsVisible && (x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory != UIInspectorCategory.Hardware_Configuration && x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory != UIInspectorCategory.Description));
                UIDynamicPropertyInfo = type.GetProperties().Where(x => x.IsDefined(typeof(UIBasicInfoAttribute), true)).Where(x => x.GetCustomAttribute<UIBasicInfoAttribute>(true).IsVisible && (x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory != UIInspectorCategory.Hardware_Configuration && x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory != UIInspectorCategory.Description));
            }

            var UIFieldInfoList = UIDynamicFieldInfo.ToList();
            var UIPropertyInfoList = UIDynamicPropertyInfo.ToList();

            //grab a list of all available UIInspectorCategories.
            List<UIInspectorCategory> UIInspectorCategories = UIPropertyInfoList.GroupBy(x => x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory).Select(cat => cat.First().GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory).ToList();
            UIInspectorCategories.AddRange(UIDynamicFieldInfo.GroupBy(x => x.GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory).Select(cat => cat.First().GetCustomAttribute<UIBasicInfoAttribute>(true).InspectorCategory).ToList());
            // Distinct removes categories found on both fields and properties, and ordering by
            // enum value puts Appearance (0) first and Description (3) last.
            UIInspectorCategories = UIInspectorCategories.Distinct().OrderBy(item => item).ToList();

            //add these UIInspectorCategories to the Categories List<PropertyCategoryDescriptor>            
            for (int i = 0; i < UIInspectorCategories.Count; i++)
            {
                // For example Hardware_Configuration gives Index 2 and Name
                // "Hardware_Configuration"; CategoryNameToUIInspectorCategory later maps such a
                // name back to the enum.
                Categories.Add(new PropertyCategoryDescriptor()
                {
                    Index = (int)UIInspectorCategories[i],
                    Name = Enum.GetName(typeof(UIInspectorCategory), UIInspectorCategories[i]),
                    IsDynamic = OnlyDynamicFields
                });
            }

            // Fields are added before properties, and that order survives within each category
            // because the final sort is stable.
            foreach (var field in UIFieldInfoList)
            {
                UIBasicInfoAttribute basicInfo = field.GetCustomAttribute<UIBasicInfoAttribute>(false);
                Fields.Add(
                    new PropertyFieldDescriptor()
                    {
                        CategoryIndex = (int)basicInfo.InspectorCategory,
                        Name = basicInfo.FriendlyName,
                        Type = FromTypeToEditType(field.FieldType),
                        Value = ToBrowser(field.GetValue(block)),
                        Readonly = basicInfo.IsReadonly,
                        MemberName = field.Name,
                        Options = GetFieldOptions(field, block),
                        Description = basicInfo.Description,
                        IsAdvanced = basicInfo.IsAdvanced,
                        IsDynamic = OnlyDynamicFields,
                        Tags = basicInfo.Tags
                    });
            }

            foreach (var p in UIPropertyInfoList)
            {
                UIBasicInfoAttribute basicInfo = p.GetCustomAttribute<UIBasicInfoAttribute>(false);
                // A generic property whose first type argument is ConfigParameter is expanded:
                // each list item becomes its own entry, named and described by the item, sharing
                // the property's MemberName and carrying no Options; a null list adds nothing.
                if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericArguments()[0].FullName.Equals("Obdetra.API.Plegma.ConfigParameter"))
                {
                    //generic type list is already initialized
                    if (p.GetValue(block) != null)
                    {
                        foreach (ConfigParameter item in p.GetValue(block) as List<ConfigParameter>)
                        {
                            Fields.Add(
                                new PropertyFieldDescriptor()
                                {
                                    CategoryIndex = (int)basicInfo.InspectorCategory,
                                    Name = item.Name,
                                    Type = FromTypeToEditType(item.GetType()),
                                    Value = ToBrowser(item.Value),
                                    Readonly = basicInfo.IsReadonly,
                                    MemberName = p.Name,
                                    Description = item.Description,
                                    IsAdvanced = basicInfo.IsAdvanced,
                                    IsDynamic = OnlyDynamicFields,
                                    Tags = basicInfo.Tags
                                });
                        }
                    }
                }
                else
                {
                    Fields.Add(
                        new PropertyFieldDescriptor()
                        {
                            CategoryIndex = (int)basicInfo.InspectorCategory,
                            Name = basicInfo.FriendlyName,
                            Type = FromTypeToEditType(p.PropertyType),
                            Value = ToBrowser(p.GetValue(block)),
                            Readonly = basicInfo.IsReadonly,
                            MemberName = p.Name,
                            Options = GetPropertyOptions(p, block),
                            Description = basicInfo.Description,
                            IsAdvanced = basicInfo.IsAdvanced,
                            IsDynamic = OnlyDynamicFields,
                            Tags = basicInfo.Tags
                        });
                }
            }
            // Enumerable.OrderBy is stable, so entries with the same CategoryIndex keep the order
            // they were added in.
            Fields = Fields.OrderBy(x => x.CategoryIndex).ToList();
        }


        /// <summary>
        /// Converts a member value to what the inspector shows: null stays null, an enum becomes
        /// its member name, and types not matched below are returned unchanged.
        /// </summary>
        private object ToBrowser(object obj)
        {
            if (obj == null)
                return null;
            if (obj.GetType().IsEnum)
                return Enum.GetName(obj.GetType(), obj);

            // Matched on the short type name, so another type named "Color" fails this cast.
            switch (obj.GetType().Name)
            {
                case "TimeSpan":
                    return obj.ToStringInvariant();

                case "Color":
                    Color c = (Color)obj;
                    // Alpha comes first, each channel as two uppercase hex digits: A=255, R=16,
                    // G=32, B=0 gives "#FF102000".
                    return String.Format("#{0}{1}{2}{3}", c.A.ToString("X2", CultureInfo.InvariantCulture), c.R.ToString("X2", CultureInfo.InvariantCulture), c.G.ToString("X2", CultureInfo.InvariantCulture), c.B.ToString("X2", CultureInfo.InvariantCulture));

                case "Markdown":
                    return ((Markdown)obj).Value;
            }

            return obj;
        }

        /// <summary>
        /// Exact-type lookup first, then any enum type maps to Enum; e.g. typeof(List&lt;int&gt;)
        /// gives NumberList, a DayOfWeek member gives Enum and typeof(long) gives Text.
        /// </summary>
        private PropertyEditType FromTypeToEditType(Type type)
        {
            if (EditTypeMapping.ContainsKey(type))
            {
                return EditTypeMapping[type];
            }
            else if (type.IsEnum)
            {
                return PropertyEditType.Enum;
            }

            //default value if no mapping is found
            return PropertyEditType.Text;
        }

        /// <summary>
        /// Supplies the choices for a field: an enum type yields its member names, a non-null
        /// OptionsList yields a new array of its Options taken at description time, and anything
        /// else, including a null OptionsList or null Options, yields null.
        /// </summary>
        private object GetFieldOptions(FieldInfo field, object obj)
        {
            if (field.FieldType.IsEnum)
            {
                return field.FieldType.GetEnumNames();
            }
            else if (field.FieldType == typeof(OptionsList))
            {
                var optList = (OptionsList)field.GetValue(obj);
                if (optList != null && optList.Options != null)
                {
                    return optList.Options.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Same rules as GetFieldOptions, read through a PropertyInfo; the getter is called here
        /// only for OptionsList properties.
        /// </summary>
        private object GetPropertyOptions(PropertyInfo property, object obj)
        {
            if (property.PropertyType.IsEnum)
            {
                return property.PropertyType.GetEnumNames();
            }
            else if (property.PropertyType == typeof(OptionsList))
            {
                var optList = (OptionsList)property.GetValue(obj);
                if (optList != null && optList.Options != null)
                {
                    return optList.Options.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a category name back to an enum value by substring tests, first match winning; a
        /// name matching none is asserted on and treated as Appearance.
        /// </summary>
        private static UIInspectorCategory CategoryNameToUIInspectorCategory(string Name)
        {
            // The Appearance test runs first, and the hardware test sits ahead of the
            // Configuration test because a name like Hardware_Configuration also contains
            // "Configuration".
            if (Name.Contains(Enum.GetName(typeof(UIInspectorCategory), UIInspectorCategory.Appearance)))
            {
                return UIInspectorCategory.Appearance;
            }
            else if (Name.Contains("hardware", false))
            {
                return UIInspectorCategory.Hardware_Configuration;
            }
            else if (Name.Contains(Enum.GetName(typeof(UIInspectorCategory), UIInspectorCategory.Configuration)))
            {
                return UIInspectorCategory.Configuration;
            }
            else if (Name.Contains(Enum.GetName(typeof(UIInspectorCategory), UIInspectorCategory.Description)))
            {
                return UIInspectorCategory.Description;
            }
            else
            {
                DebugEx.Assert("CategoryNameToUIInspectorCategory() didn't found UIInspectorCategory type for category Name: " + Name + " return UIInspectorCategory.Appearance enum value");
                return UIInspectorCategory.Appearance;
            }
        }

        /// <summary>
        /// Merges newProperties into this descriptor. Changes are built on copies and applied only
        /// when every step succeeds; on false, Fields and Categories keep the state that
        /// OrderByUIInspectorCategory left, which is partial when it failed.
        /// </summary>
        public bool Update(PropertyDescriptor newProperties)
        {
            // Cleared by any failed check below, yet the remaining steps still run, so every
            // problem is reported before the result is decided.
            bool UpdateSucceeded = true;
            // Normalises this descriptor first: dynamic entries are dropped and indices re-derived
            // from names, so the comparisons below see enum-based indices on this side.
            if (!OrderByUIInspectorCategory())
                return false;

            List<PropertyCategoryDescriptor> NewCategories = new List<PropertyCategoryDescriptor>();
            List<PropertyFieldDescriptor> NewFields = new List<PropertyFieldDescriptor>();
            NewCategories.AddFromSource(Categories);
            NewFields.AddFromSource(Fields);

            // Intersect returns elements taken from this descriptor's lists; categories compare by
            // their type's default equality, fields by the weak comparer.
            var Intersection = Categories.Intersect(newProperties.Categories).ToList();

            var FieldsIntersection = Fields.Intersect(newProperties.Fields, new PropertyFieldDescriptorWeakComparator()).ToList();

            var AddedFields = newProperties.Fields.ToList();
            var RemovedFields = Fields.ToList(); //items in Current list, not present in New
            var AddedCategories = newProperties.Categories.ToList();
            var RemovedCategories = Categories.ToList(); //Item in Current list, not present in New

            // Added means present only in the new lists and Removed only in the current ones; the
            // Contains checks here use the element type's default equality.
            AddedFields.RemoveAll(x => FieldsIntersection.Contains(x));
            RemovedFields.RemoveAll(x => FieldsIntersection.Contains(x));
            AddedCategories.RemoveAll(x => Intersection.Contains(x));
            RemovedCategories.RemoveAll(x => Intersection.Contains(x));

            // Dropping a category also drops every field whose CategoryIndex equals its Index, so
            // no field is left pointing at a missing category.
            if (RemovedCategories.Count > 0)
            {
                NewCategories.RemoveAll(x => RemovedCategories.Contains(x));

                var RemovedCategoriesIndices = RemovedCategories.Select(x => x.Index).ToList();

                NewFields.RemoveAll(x => RemovedCategoriesIndices.Contains(x.CategoryIndex));
            }

            // A new category brings all of newProperties' fields with its index; a new category
            // with no fields fails the update.
            if (AddedCategories.Count > 0)
            {
                foreach (var addedCat in AddedCategories)
                {
                    NewCategories.Add(addedCat);

                    var catFields = newProperties.Fields.FindAll(x => x.CategoryIndex == addedCat.Index);
                    if (catFields.Count > 0)
                    {
                        NewFields.AddFromSource(catFields);
                    }
                    else
                    {
                        DebugEx.Assert(string.Format("Should not be here. Added Category with Name:{0} and Index:{1} but did not found any fields of this category, why?", addedCat.Name, addedCat.Index));
                        UpdateSucceeded = false;
                    }
                }
            }

            if (RemovedFields.Count > 0)
            {
                NewFields.RemoveAll(x => RemovedFields.Contains(x));
            }

            //at this time we should have exactly the same set of categories with newProperties Categories. Now lets do the same for the fields.
            foreach (var field in newProperties.Fields)
            {
                // Fields already brought in with an added category are expected to find their
                // single match here, so they are updated rather than added again.
                var matched = NewFields.FindAll(x => x.SeemsEqual(field));

                // One match updates in place; zero or several matches add the field only when it
                // is in AddedFields, and otherwise fail the update.
                if (matched.Count == 1) //we have only 1 match, so we can update
                {
                    matched.First().UpdateIfSeemsEqual(field);
                }
                else
                {
                    if (AddedFields.Contains(field))//if this field was an completely new field
                    {
                        NewFields.Add(field);
                    }
                    else//otherwise we got a really annoying scenario
                    {
                        DebugEx.Assert("Should not be here. Found non matched new field that it is not contained by 'AddedFields'.");
                        UpdateSucceeded = false;
                    }
                }
            }

            if (UpdateSucceeded)
            {
                Fields.Clear();
                Fields.AddFromSource(NewFields);
                Categories.Clear();
                Categories.AddFromSource(NewCategories);
            }

            return UpdateSucceeded;
        }

        /// <summary>
        /// Re-derives each category's index from its name and moves the fields along with it, then
        /// sorts both lists by index. An exception is traced and returns false, and can leave the
        /// lists partially re-indexed.
        /// </summary>
        public bool OrderByUIInspectorCategory()
        {
            try
            {
                // Runs inside the try, so an exception from the removals is also traced and turns
                // into false.
                _ValidateCategoriesAndFields();

                if (Categories != null && Categories.Count > 0)
                {
                    //flatten both propertyInspector Fields and Categories Lists by assigning their shared index.
                    int newIndex;
                    bool IsFirstCategory = true;
                    PropertyCategoryDescriptor firstCategory = null;
                    // Each field keeps the index it held before this pass, so a field already moved
                    // is not moved again by a later category whose old index equals its new one.
                    var oldFieldIndices = Fields.Select(x => x.CategoryIndex).ToList();

                    foreach (var cat in Categories)
                    {
                        if (IsFirstCategory)
                        {
                            IsFirstCategory = false;
                            // The first category is parked at -1 and its fields marked -1; both
                            // get their real index after the loop. Example: [Configuration:0,
                            // Appearance:1] becomes Configuration:-1 then Appearance:0, and after
                            // the loop Configuration:1, so sorting yields Appearance before
                            // Configuration with each field following its category.
                            newIndex = -1;
                            firstCategory = cat;
                        }
                        else
                        {
                            newIndex = (int)CategoryNameToUIInspectorCategory(cat.Name);
                        }

                        for (int i = 0; i < Fields.Count; i++) { if (oldFieldIndices[i] == cat.Index) { Fields[i].CategoryIndex = newIndex; } }
                        cat.Index = newIndex;
                    }

                    //to maintain compatibility with devices that have old block versions
                    if (firstCategory != null && !IsFirstCategory)
                    {
                        newIndex = (int)CategoryNameToUIInspectorCategory(firstCategory.Name);

                        // Fields still holding -1, which the loop gave to the first category's
                        // fields, take that category's real index.
                        Fields.ForEach(x => { if (x.CategoryIndex == -1) { x.CategoryIndex = newIndex; } });
                        firstCategory.Index = newIndex;
                    }
                    else
                    {
                        DebugEx.Assert("Couldn't find first category, why?");
                    }

                    // Sorting by the new indices lists categories and their fields in enum order,
                    // the same order Init produces.
                    Categories = Categories.OrderBy(x => x.Index).ToList();
                    Fields = Fields.OrderBy(x => x.CategoryIndex).ToList();
                }

            }
            catch (Exception ex)
            {
                ex.TraceErrorException();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Strips null categories, dynamic categories together with the fields indexed under them,
        /// and any field flagged dynamic, so only non-dynamic entries reach the re-indexing and
        /// merge.
        /// </summary>
        private void _ValidateCategoriesAndFields()
        {
            Categories.RemoveAll(x => x == null);

            // An empty list skips the removal.
            var DynamicCategoryIndices = Categories.FindAll(x => x.IsDynamic).Select(x => x.Index).ToList();

            if (DynamicCategoryIndices.Count > 0)
            {
                Categories.RemoveAll(x => x.IsDynamic);

                Fields.RemoveAll(x => DynamicCategoryIndices.Contains(x.CategoryIndex));
            }

            Fields.RemoveAll(x => x.IsDynamic);
        }

    }
}
