/*
 * Lists, for each exposed type, the WinRT interfaces its COM wrapper carries. Each interface is a
 * ComInterfaceEntry that pairs an interface IID with the vtable pointer that implements that
 * interface's ABI. Every class implements IWinRTExposedTypeDetails through a single
 * GetExposedInterfaces method. The classes share no state and need no particular call order.
 * Because each method has an expression body with a collection expression, every call builds a new
 * array. Nothing in a class ties it to the type it describes except its name.
 */
namespace WinRT.tallatroVtableClasses;

// The following classes are used to pass the list of WinRT interface entries back to the ComWrappers source generator for use in creating vtables

#pragma warning disable CA1050 // Declare types in namespaces
#pragma warning disable CA1711 // Rename type name

internal sealed class tallatro_Views_LegalTextPageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// Eight entries: the overrides interfaces of UIElement, FrameworkElement, Control and Page,
    /// which route those virtuals to this type; the three composition interfaces a UIElement
    /// implements; and IComponentConnector.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                // IID and Vtable must come from the same Methods class. A mismatched pair would
                // send calls made for one interface into another interface's vtable.
                IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                // IAnimationObject, IVisualElement and IVisualElement2 are the composition-facing
                // interfaces that every UIElement implements, so a XAML-derived element lists them
                // alongside its overrides.
                IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                // IPageOverrides is the only entry that this list has and the UpdateSettings list
                // below lacks; that list has seven entries.
                IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                // IComponentConnector is the interface through which loading the type's XAML
                // connects named elements and event handlers to the instance.
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },
        ];
}

internal sealed class tallatro_tallatro_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// A single entry: the metadata provider is reached from native XAML only as
    /// IXamlMetadataProvider, which resolves type information by Type or by full name.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
            },]
;
}

internal sealed class tallatro_tallatro_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                // IXamlMember alone: the interface native XAML uses to read, set and describe one
                // member of a XAML type.
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
            },]
;
}

internal sealed class tallatro_Controls_UpdateSettingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// Seven entries, the page set above minus IPageOverrides, which is the set for a type that
    /// derives from Control but not from Page.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },
        ];
}

internal sealed class tallatro_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// Two entries. IApplicationOverrides carries OnLaunched and the other Application virtuals
    /// across to the native side. IXamlMetadataProvider exposes the GetXamlType and
    /// GetXmlnsDefinitions lookups that App implements.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
            },
        ];
}

internal sealed class tallatro_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// Only IComponentConnector is listed, used when the window's XAML is loaded to hook up its
    /// named elements and event handlers.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },]
;
}

internal sealed class tallatro_tallatro_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    /// <summary>
    /// IXamlType alone: native XAML asks a type through it for its name, base type and members, and
    /// to create an instance.
    /// </summary>
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
                IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
            },]
;
}
