/*
 * Static Avalonia value converters turn module versions, firmware dates and firmware states into
 * display text, brushes and boolean visibility flags. The text and colour converters split
 * FirmwareState the same way: NO, NEW, and everything else. Text is read from application resource
 * keys. The two shared multi-value converters differ only in the invert flag they pass to their
 * constructor.
 */
using WelmeDor;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GUI.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GUI.ViewModels
{
    public static class Converters
    {
        public static FuncValueConverter<Module, string> ModuleVersionConverter { get; } =
            new FuncValueConverter<Module, string>((module) =>
            {
                // With MajorVersion 2 and MinorVersion 5 this gives "2.05"; a null module gives
                // "." because both null parts format as empty.
                return $"{module?.MajorVersion}.{module?.MinorVersion:00}";
            });


        public static FuncValueConverter<DateOnly, string> FirmwareDateConverter { get; } =
            new FuncValueConverter<DateOnly, string>((date) =>
            {
                return date.ToString();
            });

        public static FuncValueConverter<FirmwareState, string> FirmwareTextConverter { get; } =
            new FuncValueConverter<FirmwareState, string>((state) =>
            {
                // Any state other than NO and NEW falls to the no-need resource text.
                return state switch
                {
                    FirmwareState.NO => Application.Current.Resources["cellCompResultNoData"].ToString(),
                    FirmwareState.NEW => Application.Current.Resources["cellCompResultNeed"].ToString(),
                    _ => Application.Current.Resources["cellCompResultNoNeed"].ToString()
                };
            });

        public static FuncValueConverter<FirmwareState, IBrush> FirmwareColorConverter { get; } =
            new FuncValueConverter<FirmwareState, IBrush>((state) =>
            {
                // NO gets no brush, so only NEW and other states are coloured.
                return state switch
                {
                    FirmwareState.NO => null,
                    FirmwareState.NEW => Brushes.IndianRed,
                    _ => Brushes.LightGreen
                };
            });

        public static IMultiValueConverter HideConverter = new HideWithoutFirmwareConverter();
        public static IMultiValueConverter InvertedHideComverter = new HideWithoutFirmwareConverter(true);

        public class HideWithoutFirmwareConverter : IMultiValueConverter
        {
            private bool _invertValue;
            public HideWithoutFirmwareConverter(bool invert = false)
            {
                _invertValue = invert;
            }

            public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
            {
                // While either binding has no value yet, DoNothing leaves the target unchanged and
                // avoids the bool cast below.
                if (values[0] is UnsetValueType || values[1] is UnsetValueType)
                {
                    return BindingOperations.DoNothing;
                }
                // The first value must be a bool; false wins regardless of the second value or the
                // invert flag.
                if (!(bool)values[0])
                {
                    return false;
                }
                // For example, first value true and second null gives true normally and false when
                // inverted.
                return _invertValue ? values[1] is not null : values[1] is null;
            }
        }
    }
}
