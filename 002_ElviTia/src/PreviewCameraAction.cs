/*
 * Declares the View, Save and Render choices for preview camera actions.
 */
using Web=Microsoft.Web.WebView2.Wpf;
using Core=Microsoft.Web.WebView2.Core;
namespace ElviTia;

public enum PreviewCameraAction { View, Save, Render }
