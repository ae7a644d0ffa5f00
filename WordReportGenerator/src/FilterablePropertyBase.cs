/*
 * Makes a property grid show only the properties whose DynamicPropertyFilter condition holds.
 * GetProperties gathers the properties by reflection and drops each filtered one whose controlling
 * property currently has a different value. The other members pass straight to TypeDescriptor with
 * noCustomTypeDesc set to true. That flag makes TypeDescriptor describe the type by reflection
 * instead of calling this descriptor again, which would otherwise recurse without end.
 */
using System;
using System.ComponentModel;

namespace WordReportGenerator
{
	/// <summary>
	/// Describes the object to the property grid, hiding each property marked DynamicPropertyFilter
	/// unless the named property's current value matches its ShowOn.
	/// </summary>
	public class FilterablePropertyBase : ICustomTypeDescriptor
	{
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			PropertyDescriptorCollection all = TypeDescriptor.GetProperties(this, attributes, true);
			PropertyDescriptorCollection shown = new PropertyDescriptorCollection(null);
			foreach (PropertyDescriptor pd in all)
			{
				DynamicPropertyFilterAttribute filter = (DynamicPropertyFilterAttribute)pd.Attributes[typeof(DynamicPropertyFilterAttribute)];
				if (filter != null)
				{
					// The controlling property is looked up in the full unfiltered set, so it can
					// itself be a hidden property.
					PropertyDescriptor named = TypeDescriptor.GetProperties(this, true)[filter.PropertyName];
					// A name that matches no property hides the property. Values are compared as
					// strings, so a bool true becomes "True" and needs ShowOn "True", and a null
					// value becomes "", which matches ShowOn "".
					if (named == null || filter.ShowOn != Convert.ToString(named.GetValue(this))) continue;
				}
				shown.Add(pd);
			}
			return shown;
		}

		public PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(null);
		}

		public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
		public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }
		public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
		public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
		public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
		public PropertyDescriptor GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
		public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
		public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }
		public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
		/// <summary>
		/// The grid reads and writes every property's value on this same object.
		/// </summary>
		public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
	}
}
