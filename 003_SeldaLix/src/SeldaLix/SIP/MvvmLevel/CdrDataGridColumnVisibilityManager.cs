using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SeldaLix.SIP.MvvmLevel
{
	/// <summary>
	/// The CDR columns that the grids, the CSV CDR and the web pages show, each with its
	/// visibility; their names are also the symbols of CDR boolean expressions.
	/// </summary>
	public class CdrDataGridColumnVisibilityManager : BaseNotify
	{
		public class ColumnViewModel : BaseNotify
		{
			private bool _isVisible = true;

			public string UserFriendlyName { get; set; }
			public string DescriptionWithoutHtmlHelp { get; set; }

			/// <summary>
			/// Visibility as a plain flag: the CSV CDR and the web pages read this one, so that
			/// they need no WPF type (Mono has none).
			/// </summary>
			public bool IsVisible
			{
				get { return _isVisible; }
				set
				{
					_isVisible = value;
					RaisePropertyChanged(() => IsVisible);
				}
			}

			public Visibility Visibility
			{
				get { return _isVisible ? Visibility.Visible : Visibility.Collapsed; }
				set
				{
					IsVisible = value == Visibility.Visible;
					RaisePropertyChanged(() => Visibility);
				}
			}
		}

		public List<ColumnViewModel> BooleanExpressionSymbolColumns { get; } = new List<ColumnViewModel>();

		private ColumnViewModel GetOrAdd(string userFriendlyName)
		{
			lock (BooleanExpressionSymbolColumns)
			{
				var c = BooleanExpressionSymbolColumns.FirstOrDefault(x => x.UserFriendlyName == userFriendlyName);
				if (c == null)
				{
					c = new ColumnViewModel { UserFriendlyName = userFriendlyName, DescriptionWithoutHtmlHelp = "" };
					BooleanExpressionSymbolColumns.Add(c);
				}
				return c;
			}
		}

		/// <summary>
		/// A grid made a copy of a CDR column: the copy takes the visibility kept for the
		/// column's header (the CDR's Direction, CallerId and CalledId stay visible if asked).
		/// </summary>
		public void OnCreatedColumn(DataGridColumn sourceColumn, DataGridColumn newColumn, bool alwaysShowCdrColumnDirectionCallerCalledId)
		{
			string name = sourceColumn.Header as string;
			if (string.IsNullOrEmpty(name))
				return;
			var c = GetOrAdd(name);
			if (alwaysShowCdrColumnDirectionCallerCalledId && (name == "Direction" || name == "CallerId" || name == "CalledId"))
				newColumn.Visibility = Visibility.Visible;
			else
				newColumn.Visibility = c.Visibility;
		}

		/// <summary>
		/// Without a GUI the columns are the CDR's columns (CdrViewModel), all visible.
		/// </summary>
		public void BeginInitializeColumnsFromXamlResourcesForNonGui()
		{
			CdrViewModel.InitializeColumns();
			foreach (var name in CdrViewModel.GetColumnNames())
				GetOrAdd(name);
		}
	}
}
