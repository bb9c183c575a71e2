using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

#pragma warning disable
namespace EV_Diag.EV_Diag_XamlTypeInfo
{
	internal delegate object Activator();
	internal delegate void Setter(object instance, object value);
	internal delegate object Getter(object instance);
	internal delegate void AddToCollection(object instance, object item);
	internal delegate void AddToDictionary(object instance, object key, object item);
	internal delegate object CreateFromStringMethod(string args);
	internal delegate object BoxInstanceMethod(object instance);
}
#pragma warning restore
