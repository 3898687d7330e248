/*
 * Turns a StorageNodeKind into a display label for WPF bindings by looking up a translation key
 * for each listed kind in the shared TranslationSource, so the text follows the current language;
 * conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Views.Converters;

[ValueConversion(typeof(StorageNodeKind), typeof(string))]
public class StorageKindConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value or any value that is not a StorageNodeKind gives an empty label instead of
        // throwing.
        if (value is not StorageNodeKind kind) return string.Empty;
        var ts = TranslationSource.Instance;
        // Kinds without a key here show their raw enum name.
        return kind switch
        {
            StorageNodeKind.Library            => ts["stor.kind.library"],
            StorageNodeKind.HiddenLibrary      => ts["stor.kind.hidden"],
            StorageNodeKind.PreservationHold   => ts["stor.kind.preservation"],
            StorageNodeKind.ListAttachments    => ts["stor.kind.attachments"],
            StorageNodeKind.RecycleBin         => ts["stor.kind.recyclebin"],
            StorageNodeKind.Subsite            => ts["stor.kind.subsite"],
            _                                  => kind.ToString()
        };
    }

    /// <summary>
    /// Labels are never parsed back into kinds.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
