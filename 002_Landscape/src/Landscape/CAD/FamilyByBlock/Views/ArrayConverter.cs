using System;
using System.Globalization;
using System.Windows.Data;

namespace Landscape.CAD.FamilyByBlock.Views
{
    /// <summary>Hands a MultiBinding's values on as one object[] command parameter.</summary>
    public class ArrayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values.Clone();

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
