using System;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Controls;
using Quasalia.Controls.SciChart.Gauges;
using Quasalia.Controls.SciChart.Visuals;
using System.ComponentModel;
using System.Windows.Threading;
using Quasalia.Controls.SciChart.Licensing;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;
using Quasalia.Controls.SciChart.Rendering.Common;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Quasalia.Controls.SciChart.Visuals.Axes;

namespace Quasalia.Controls.SciChart.Licensing
{
    //
    // Summary:
    //     Internal type. Do not use this class
    [Obfuscation(Feature = "encryptmethod", Exclude = false)]
    internal sealed class RenderSurfaceLicenseProvider : Credentials, IQuasaliaLicenseProvider
    {
        //
        // Summary:
        //     Applies license checking rules to the software argument which is the current
        //     instance of the SciChartSurface component performing the activation.
        //
        // Parameters:
        //   parameter:
        //     The SciChartSurface instance which needs a valid license
        public void Validate(object parameter)
        {
            // Any other argument type is ignored silently, so this provider adds no notice and
            // throws nothing for it.
            RenderSurfaceBase renderSurfaceBase = parameter as RenderSurfaceBase;
            if (renderSurfaceBase == null)
            {
                return;
            }
            // A notice is added for every trial, not only near its end, and for any licence that
            // fails the validity check; a valid non-trial licence leaves the surface untouched.
            if (LicenseType == Decoder.LicenseType.Trial || !IsLicenseValid)
            {
                Viewbox viewbox = new Viewbox();
                viewbox.Margin = new Thickness(20.0, 15.0, 20.0, 15.0);
                viewbox.MaxWidth = 420.0;
                StackPanel stackPanel = new StackPanel { Orientation = Orientation.Vertical };
                // Under seven days left, a trial shows only the countdown. A trial with seven or
                // more days goes to the switch, which has no trial case, so an empty panel is
                // added.
                if (LicenseType == Decoder.LicenseType.Trial && LicenseDaysRemaining < 7)
                {
                    viewbox.Margin = new Thickness(0.0);
                    // The singular form is used only for exactly 1: 1 gives "1 day", while 0 and 6
                    // give "0 days" and "6 days".
                    TextBlock textBlock = GetTextBox(string.Format("You have {0} day{1} remaining of the trial.", LicenseDaysRemaining, LicenseDaysRemaining == 1 ? "" : "s"));
                    textBlock.VerticalAlignment = VerticalAlignment.Bottom;
                    textBlock.HorizontalAlignment = HorizontalAlignment.Right;
                    textBlock.Margin = new Thickness(20.0);
                    // This replaces the opaque brush from GetTextBox with alpha 175, so the
                    // countdown is drawn partly transparent.
                    textBlock.Foreground = new SolidColorBrush(Color.FromArgb(175, 255, 125, 125));
                    stackPanel.Children.Add(textBlock);
                }
                else
                {
                    viewbox.Margin = new Thickness(0.0);
                    // A type matching none of these cases, such as an invalid full licence, also
                    // leaves the panel empty.
                    switch (LicenseType)
                    {
                        case Decoder.LicenseType.SubscriptionExpired:
                            stackPanel.Children.Add(GetTextBox("Sorry! Your support subscription has expired"));
                            stackPanel.Children.Add(GetTextBox("This license key is only valid on earlier versions of SciChart"));
                            stackPanel.Children.Add(GetTextBox("Please contact support if you believe this to be incorrect."));
                            break;
                        case Decoder.LicenseType.TrialExpired:
                            stackPanel.Children.Add(GetTextBox("Sorry! Your trial of SciChart has expired."));
                            stackPanel.Children.Add(GetTextBox("Please contact support if you require an extension."));
                            break;
                        case Decoder.LicenseType.InvalidLicense:
                            stackPanel.Children.Add(GetTextBox("Sorry! Your license token appears to be invalid."));
                            stackPanel.Children.Add(GetTextBox("Please contact support if you believe this to be incorrect."));
                            break;
                    }
                }
                viewbox.Child = stackPanel;
                // Each call adds a new viewbox and none is removed here, so validating the same
                // surface twice stacks two notices.
                renderSurfaceBase.Grid.Children.Add(viewbox);
            }
        }

        /// <summary>
        /// Shared style for notice lines: centred 16pt Verdana in opaque light red.
        /// </summary>
        private TextBlock GetTextBox(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Verdana"),
                FontSize = 16.0,
                Foreground = new SolidColorBrush(Color.FromArgb(byte.MaxValue, byte.MaxValue, 125, 125))
            };
        }
    }

    //
    // Summary:
    //     Internal type. Do not use this class
    [Obfuscation(Feature = "encryptmethod", Exclude = false)]
    internal class SciChartLicenseProviderFactory : IProviderFactory
    {
        //
        // Summary:
        //     Creates a new license provider instance of the specified type
        //
        // Parameters:
        //   providerType:
        //     Type of license provider instance to create
        //
        // Returns:
        //     Instance of a license provider
        public IQuasaliaLicenseProvider CreateInstance(Type providerType)
        {
            // The type must implement IQuasaliaLicenseProvider and have a public parameterless
            // constructor; otherwise Activator or the cast throws. A null type also throws.
            return (IQuasaliaLicenseProvider)Activator.CreateInstance(providerType);
        }
    }

    //
    // Summary:
    //     Internal type. Do not use this class
    [Obfuscation(Feature = "encryptmethod", Exclude = false)]
    internal sealed class SciStockChartLicenseProvider : Credentials, IQuasaliaLicenseProvider
    {
        //
        // Summary:
        //     Applies license checking rules to the software argument which is the current
        //     instance of the SciStockChart component performing the activation.
        //
        // Parameters:
        //   parameter:
        //     The SciStockChart instance which needs a valid license
        public void Validate(object parameter)
        {
            SciStockChart sciStockChart = parameter as SciStockChart;
            if (sciStockChart == null)
            {
                return;
            }
            // This only hands on the day count; it adds no notice and sets no validity flag.
            sciStockChart.LicenseDaysRemaining = LicenseDaysRemaining;
        }
    }

    //
    // Summary:
    //     Internal type. Do not use this class
    [Obfuscation(Feature = "encryptmethod", Exclude = false)]
    internal class SciTradeChartLicenseProvider : Credentials, IQuasaliaLicenseProvider
    {
        public void Validate(object parameter)
        {
            SciChartGroup sciChartGroup = parameter as SciChartGroup;
            if (sciChartGroup == null)
            {
                return;
            }
            // Only FullStandard is refused; trial, premium, expired and invalid types pass without
            // an exception here.
            if (LicenseType == Decoder.LicenseType.FullStandard)
            {
                // The exception leaves Validate, so the caller activating the group sees it.
                throw new LicenseException(typeof(SciChartGroup), sciChartGroup, "Sorry! The SciChartGroup control is only available in the Premium edition of SciChart");
            }
        }
    }

    //
    // Summary:
    //     Internal type. Do not use this class
    [Obfuscation(Feature = "encryptmethod", Exclude = false)]
    internal sealed class StandardAxisQuasaliaLicenseProvider : Credentials, IQuasaliaLicenseProvider
    {
        //
        // Summary:
        //     Applies license checking rules to the software argument which is the current
        //     instance of the AxisBase component performing the activation.
        //
        // Parameters:
        //   parameter:
        //     The AxisBase instance which needs a valid license
        public void Validate(object parameter)
        {
            AxisBase axisBase = parameter as AxisBase;
            if (axisBase == null)
            {
                return;
            }
            // Validity here depends on the licence type alone: trial, full standard and full
            // premium are accepted, and IsLicenseValid is not consulted.
            axisBase.IsLicenseValid = LicenseType == Decoder.LicenseType.Trial || LicenseType == Decoder.LicenseType.FullStandard || LicenseType == Decoder.LicenseType.FullPremium;
        }
    }

    //
    // Summary:
    //     Internal type. Do not use this class
    [Obfuscation(Feature = "encryptmethod", Exclude = false)]
    internal sealed class StandardRenderableSeriesQuasaliaLicenseProvider : Credentials, IQuasaliaLicenseProvider
    {
        //
        // Summary:
        //     Applies license checking rules to the software argument which is the current
        //     instance of the BaseRenderableSeries component performing the activation.
        //
        // Parameters:
        //   parameter:
        //     The BaseRenderableSeries instance which needs a valid license
        public void Validate(object parameter)
        {
            BaseRenderableSeries baseRenderableSeries = parameter as BaseRenderableSeries;
            if (baseRenderableSeries == null)
            {
                return;
            }
            // Unlike the axis check, this copies the IsLicenseValid result directly, whatever the
            // licence type.
            baseRenderableSeries.IsLicenseValid = IsLicenseValid;
        }
    }
}
