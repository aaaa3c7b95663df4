/*
 * Holds a label and a caption for display in WPF lists, raising PropertyChanged only when a setter
 * receives a different value, so bindings refresh only on real changes. A shared DataTemplate is
 * parsed once from XAML and cached. It binds both properties and collapses the caption text when
 * it is empty, which matches ToString leaving the caption out in that case.
 */
#nullable enable annotations

using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace Prirovia.Desktop.App.Ui;

/// <summary>Option with a label and a caption that is shown only when it is not empty.</summary>
public sealed class PictureItem(string label, string caption) : INotifyPropertyChanged {
    private string label = label;
    private string caption = caption;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Label {
        get => label;
        set { if (label != value) { label = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label))); } }
    }

    public string Caption {
        get => caption;
        set { if (caption != value) { caption = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption))); } }
    }

    /// <summary>
    /// Tests the backing field, not the property: with label "Main" and caption "" the result is
    /// "Main", and otherwise the two are joined by one space.
    /// </summary>
    public override string ToString() => caption.Length == 0 ? Label : Label + " " + Caption;

    /// <summary>Data template showing the label and, when present, the caption beside it.</summary>
    public static DataTemplate Template => template ??= (DataTemplate)XamlReader.Parse(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <StackPanel Orientation="Horizontal">
            <TextBlock Text="{Binding Label}" VerticalAlignment="Center" />
            <TextBlock x:Name="Caption" Text="{Binding Caption}" Margin="8,1,0,0" FontSize="12" Foreground="#9A9A9A" VerticalAlignment="Center" />
          </StackPanel>
          <DataTemplate.Triggers>
            <DataTrigger Binding="{Binding Caption}" Value=""><Setter TargetName="Caption" Property="Visibility" Value="Collapsed" /></DataTrigger>
          </DataTemplate.Triggers>
        </DataTemplate>
        """);

    /// <summary>
    /// Filled on the first read of Template; every later read reuses that same parsed instance.
    /// </summary>
    private static DataTemplate? template;
}
