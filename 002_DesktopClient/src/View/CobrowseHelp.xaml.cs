/*
 * A help window that loads a bundled RTF resource from the application package into its flow
 * document when it is constructed, and closes when its button is clicked.
 */
using System.Windows;
using DesktopClient.Controls;
using DesktopClient.Model;
using static DesktopClient.Model.App;

namespace DesktopClient.View
{
	/// <summary>
	/// Логика взаимодействия для CobrowseHelp.xaml
	/// </summary>
	public partial class CobrowseHelp : RhWindow
	{
		public CobrowseHelp()
		{
			InitializeComponent();
            
            Miscalenious.LoadRtfToFlowDocument("pack://application:,,,/Data/RTFs/CobrowseHelpFull.rtf", flowDocument);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
