/*
 * Supplies WPF attached properties in three groups. Two take an array of DataGridColumn and, when
 * set on a DataGrid, replace the grid's columns with fresh copies of the text and template
 * columns. MainViewModel's column visibility manager sees each source and its copy, and the two
 * properties differ only in the flag passed to that manager. Four more only store CDR column
 * metadata on a column and react to nothing. The last group keeps a PasswordBox's Password in step
 * with a bindable attached Password string: Attach or a Password change hooks PasswordChanged, and
 * the private IsUpdating flag stops a value read from the box from being written straight back
 * into it.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldaLix.SIP.MvvmLevel.Lib
{
    public static class ExtendedProperties
    {
        /// <summary>
        /// Set on a DataGrid in markup or code, and each new array rebuilds the grid's columns
        /// through OnColumnsChanged. The change callback fires only when the value differs, so
        /// assigning the same array instance again does nothing.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.RegisterAttached("Columns", typeof(DataGridColumn[]), typeof(ExtendedProperties),
                new PropertyMetadata(null, OnColumnsChanged));

        /// <summary>
        /// Shared rebuild for both column properties. d is cast straight to DataGrid, so attaching
        /// either property to any other element throws here. Entries that are neither
        /// DataGridTextColumn nor DataGridTemplateColumn are dropped without notice. The flag is
        /// only forwarded to OnCreatedColumn.
        /// </summary>
        private static void OnColumnsChangedInternal(DependencyObject d, DependencyPropertyChangedEventArgs e, bool alwaysShowCdrColumnDirectionCallerCalledId)
        {
            DataGrid dataGrid = (DataGrid)d;
            // Clearing first means a new array fully replaces the previous set rather than adding
            // to it.
            dataGrid.Columns.Clear();
            foreach (System.Windows.Controls.DataGridColumn column in (System.Windows.Controls.DataGridColumn[])e.NewValue)
            {
                if (column is DataGridTextColumn)
                {
                    DataGridTextColumn textColumn = (DataGridTextColumn)column;
                    // A new column is built instead of adding the source one, so the array's own
                    // instances never join this grid's Columns. Only the five listed properties
                    // are carried over, and width, sorting and attached values such as
                    // CdrColumnIsBasic stay on the source.
                    var newColumn = new DataGridTextColumn()
                    {
                        HeaderTemplate = textColumn.HeaderTemplate,
                        Header = textColumn.Header,
                        IsReadOnly = textColumn.IsReadOnly,
                        Binding = textColumn.Binding,
                        Visibility = textColumn.Visibility
                    };
                    // The manager gets both source and copy, so values kept only on the source,
                    // including the attached Cdr properties, remain reachable through its first
                    // argument. It runs before the copy is added to the grid.
                    MainViewModel.Instance.CdrDataGridColumnVisibilityManager.OnCreatedColumn(textColumn, newColumn, alwaysShowCdrColumnDirectionCallerCalledId);
                    dataGrid.Columns.Add(newColumn);
                }
                else if (column is DataGridTemplateColumn)
                {
                    var templateColumn = (DataGridTemplateColumn)column;
                    // Same copy as for text columns, but the cell and editing templates take the
                    // place of the binding.
                    var newColumn = new DataGridTemplateColumn()
                    {
                        HeaderTemplate = templateColumn.HeaderTemplate,
                        Header = templateColumn.Header,
                        CellTemplate = templateColumn.CellTemplate,
                        CellEditingTemplate = templateColumn.CellEditingTemplate,
                        Visibility = templateColumn.Visibility
                    };
                    MainViewModel.Instance.CdrDataGridColumnVisibilityManager.OnCreatedColumn(templateColumn, newColumn, alwaysShowCdrColumnDirectionCallerCalledId);
                    dataGrid.Columns.Add(newColumn);
                }
            }
        }

        private static void OnColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Regular column sets pass false here, and ColumnsForCurrentRtpCalls passes true.
            OnColumnsChangedInternal(d, e, false);
        }

        public static void SetColumns(UIElement element, DataGridColumn[] value)
        {
            element.SetValue(ColumnsProperty, value);
        }

        public static DataGridColumn[] GetColumns(UIElement element)
        {
            return (DataGridColumn[])element.GetValue(ColumnsProperty);
        }

        /// <summary>
        /// Works like Columns; the one difference is the true flag sent on to OnCreatedColumn.
        /// </summary>
        public static readonly DependencyProperty ColumnsForCurrentRtpCallsProperty =
            DependencyProperty.RegisterAttached("ColumnsForCurrentRtpCalls", typeof(DataGridColumn[]), typeof(ExtendedProperties),
                new PropertyMetadata(null, OnColumnsForCurrentRtpCallsChanged));

        private static void OnColumnsForCurrentRtpCallsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnColumnsChangedInternal(d, e, true);
        }

        public static void SetColumnsForCurrentRtpCalls(UIElement element, DataGridColumn[] value)
        {
            element.SetValue(ColumnsForCurrentRtpCallsProperty, value);
        }

        public static DataGridColumn[] GetColumnsForCurrentRtpCalls(UIElement element)
        {
            return (DataGridColumn[])element.GetValue(ColumnsForCurrentRtpCallsProperty);
        }
        /// <summary>
        /// Plain per-column metadata: the callback is empty, so setting it only stores the string
        /// for later GetCdrColumnUserFriendlyName calls.
        /// </summary>
        public static readonly DependencyProperty CdrColumnUserFriendlyNameProperty =
            DependencyProperty.RegisterAttached("CdrColumnUserFriendlyName", typeof(string), typeof(ExtendedProperties),
                new PropertyMetadata(null, OnCdrColumnUserFriendlyNameChanged));

        private static void OnCdrColumnUserFriendlyNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // nothing
        }

        public static void SetCdrColumnUserFriendlyName(DataGridColumn element, string value)
        {
            element.SetValue(CdrColumnUserFriendlyNameProperty, value);
        }

        public static string GetCdrColumnUserFriendlyName(DataGridColumn element)
        {
            return (string)element.GetValue(CdrColumnUserFriendlyNameProperty);
        }

        /// <summary>
        /// Stores a string per column with no side effect, and reads back null when unset.
        /// </summary>
        public static readonly DependencyProperty CdrColumnCsvDbNamesProperty =
            DependencyProperty.RegisterAttached("CdrColumnCsvDbNames", typeof(string), typeof(ExtendedProperties),
                new PropertyMetadata(null, OnCdrColumnCsvDbNamesChanged));

        private static void OnCdrColumnCsvDbNamesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // nothing
        }

        public static void SetCdrColumnCsvDbNames(DataGridColumn element, string value)
        {
            element.SetValue(CdrColumnCsvDbNamesProperty, value);
        }

        public static string GetCdrColumnCsvDbNames(DataGridColumn element)
        {
            return (string)element.GetValue(CdrColumnCsvDbNamesProperty);
        }

        /// <summary>
        /// Per-column flag that stays false until set; its change callback does nothing.
        /// </summary>
        public static readonly DependencyProperty CdrColumnIsBasicProperty =
            DependencyProperty.RegisterAttached("CdrColumnIsBasic", typeof(bool), typeof(ExtendedProperties),
                new PropertyMetadata(false, OnCdrColumnIsBasicChanged));

        private static void OnCdrColumnIsBasicChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // nothing
        }

        public static void SetCdrColumnIsBasic(DataGridColumn element, bool value)
        {
            element.SetValue(CdrColumnIsBasicProperty, value);
        }

        public static bool GetCdrColumnIsBasic(DataGridColumn element)
        {
            return (bool)element.GetValue(CdrColumnIsBasicProperty);
        }

        /// <summary>
        /// A second per-column flag stored the same way and also false by default.
        /// </summary>
        public static readonly DependencyProperty CdrColumnIsBasicSSProperty =
            DependencyProperty.RegisterAttached("CdrColumnIsBasicSS", typeof(bool), typeof(ExtendedProperties),
                new PropertyMetadata(false, OnCdrColumnIsBasicSSChanged));

        private static void OnCdrColumnIsBasicSSChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // nothing
        }

        public static void SetCdrColumnIsBasicSS(DataGridColumn element, bool value)
        {
            element.SetValue(CdrColumnIsBasicSSProperty, value);
        }

        public static bool GetCdrColumnIsBasicSS(DataGridColumn element)
        {
            return (bool)element.GetValue(CdrColumnIsBasicSSProperty);
        }

        /// <summary>
        /// Setting true subscribes PasswordChanged on a PasswordBox so typed text flows into the
        /// attached Password; setting false unsubscribes it.
        /// </summary>
        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        // Using a DependencyProperty as the backing store for Password.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password", typeof(string), typeof(ExtendedProperties), new FrameworkPropertyMetadata(string.Empty, OnPasswordPropertyChanged));

        /// <summary>
        /// Its callback Attach acts only on a PasswordBox; on other elements the value is stored
        /// with no effect.
        /// </summary>
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(ExtendedProperties), new PropertyMetadata(false, Attach));

        /// <summary>
        /// Private per-box flag, which defaults to false because it is registered without metadata.
        /// PasswordChanged raises it while copying the box's text out, so OnPasswordPropertyChanged
        /// knows not to push that same value back into the box.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
           DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(ExtendedProperties));

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        /// <summary>
        /// Runs when the attached Password changes, either from a binding or from PasswordChanged
        /// below. The handler is taken off first so that assigning passwordBox.Password here cannot
        /// re-enter PasswordChanged. It is put back afterwards, which also subscribes it even when
        /// Attach was never set.
        /// </summary>
        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Controls.PasswordBox passwordBox = sender as System.Windows.Controls.PasswordBox;
            passwordBox.PasswordChanged -= PasswordChanged;

            // When IsUpdating is true, the new value came from the box itself, so the box is left
            // as is.
            if (!(bool)GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        /// <summary>
        /// OldValue is checked before NewValue, so going from false to true adds one subscription
        /// and going from true to false removes it. Setting false when the value is already false
        /// raises no change callback at all.
        /// </summary>
        private static void Attach(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.PasswordBox passwordBox)
            {
                if ((bool)e.OldValue)
                {
                    passwordBox.PasswordChanged -= PasswordChanged;
                }

                if ((bool)e.NewValue)
                {
                    passwordBox.PasswordChanged += PasswordChanged;
                }
            }
        }

        /// <summary>
        /// Copies the box's text into the attached Password. The order on a keystroke is:
        /// PasswordChanged sets IsUpdating true, SetPassword triggers OnPasswordPropertyChanged,
        /// that callback sees the flag and skips the write-back, and then the flag is cleared.
        /// </summary>
        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PasswordBox passwordBox = sender as System.Windows.Controls.PasswordBox;
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.Password);
            SetIsUpdating(passwordBox, false);
        }
    }
}
