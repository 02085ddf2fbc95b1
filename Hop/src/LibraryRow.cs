/*
 * Holds the display text for one library list row, with its action hidden until ActionVisibility
 * is set.
 */
using Microsoft.UI.Xaml;
namespace Hop;
public sealed class LibraryRow{public string Title{get;set;}="";public string Subtitle{get;set;}="";public string Key{get;set;}="";public string Kind{get;set;}="";public string ActionText{get;set;}="";public Visibility ActionVisibility{get;set;}=Visibility.Collapsed;}
