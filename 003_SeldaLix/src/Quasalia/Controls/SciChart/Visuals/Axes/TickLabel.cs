using System;
using System.Windows;
using System.Windows.Controls;

namespace Quasalia.Controls.SciChart.Visuals.Axes
{
    /// <summary>
    /// Represents a textblock axis label. This class should not be manipulated directly, but is used via the <see cref="SciChartSurface.LabelProvider" />
    /// </summary>
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    public class TickLabel : Control
    {
        /// <summary>
        /// The Text property
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TickLabel), new PropertyMetadata(null));

        /// <summary>
        /// The TextAlignment property
        /// </summary>
        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TickLabel), new PropertyMetadata(default(TextAlignment)));

        private TextBlock _textBlock;

        /// <summary>
        /// Initialize a new instance of a <see cref="TickLabel"/>, this class should not be manipulated directly but is used by the SciChartSurface.LabelProvider
        /// </summary>
        public TickLabel()
        {
            // Override the default Style
            DefaultStyleKey = typeof(TickLabel);
        }

        /// <summary>
        /// Gets or sets the Text of the Tick Label. This is bound to by the <see cref="AxisBase"/> Control Template
        /// </summary>
        public string Text
        {
            // Bindings and styles call SetValue directly, so logic added to these accessors would
            // not run for them.
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the TextAlignment for the TickLabel. This is bound to by the top-level <see cref="SciChartSurface"/> Control Template
        /// </summary>
        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }
        
        /// <summary>
        /// Called when ApplyTemplate method is called
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Base runs first, so the new template is in place before its parts are looked up.
            base.OnApplyTemplate();
            _textBlock = GetAndAssertTemplateChild<TextBlock>("PART_TextBlock");
        }

        /// <summary>
        /// Shared lookup for named template parts. A custom template that drops or retypes
        /// PART_TextBlock fails here, when the template is applied, rather than later.
        /// </summary>
        private T GetAndAssertTemplateChild<T>(string childName) where T : class
        {
            // The 'as' cast turns a part of the wrong type into null, so missing and wrong-typed
            // parts raise the same exception.
            var childElement = GetTemplateChild(childName) as T;
            if (childElement == null)
            {
                throw new InvalidOperationException(string.Format("Unable to Apply the Control Template. {0} is missing or of the wrong type", childName));
            }

            return childElement;
        }
    }
}
