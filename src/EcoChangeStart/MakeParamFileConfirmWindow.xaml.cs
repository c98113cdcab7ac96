/*
 * Shows the settings gathered in the edit window, read-only, for a last check before saving. OK
 * hides this window and writes the held settings to the given file. Cancel hides it and reopens
 * the edit window. Closing it by its frame kills the whole process.
 */
using System.Windows;
using EcoChange;

namespace EcoChangeStart
{
	/// <summary>
	/// MakeParamFileConfirmWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MakeParamFileConfirmWindow : Window
	{
		private EcoChangeParam param = new EcoChangeParam();
		private string filePath;
		private MakeParamFileWindow srcWindow;
		public MakeParamFileConfirmWindow(EcoChangeParam workParam, string filePath, MakeParamFileWindow srcWindow)
		{
			InitializeComponent();
			this.param.set(workParam);

			this.locale_text.Text = ProgramConst.LOCALE_DIC[param.Locale];
			this.code_base_text.Text = param.CodeBase;
			this.home_path_text.Text = param.HomePath;
			this.java_path_text.Text = param.JavaPath;
			this.ui_scale_text.Text = ProgramConst.SCALE_DIC[param.UIScale];
			this.other_param_text.Text = param.OtherParam;

			this.proxy_host_text.Text = param.ProxyHost;
			this.proxy_port_text.Text = param.ProxyPort;
			this.proxy_user_text.Text = param.ProxyUser;
			if (!string.IsNullOrEmpty(param.ProxyPassword))
			{
				// Only asterisks of the same length are shown, and a null or empty password leaves
				// the field blank.
				this.proxy_password_text.Text = new string('*', param.ProxyPassword.Length);
			}
			this.lib_action_text.Text = param.LibAction;
			this.app_class_text.Text = param.AppClass;
			this.java_param_text.Text = param.JavaParam;

			this.filePath = filePath;
			this.srcWindow = srcWindow;

			//ウィンドウ幅が変わったらボタンの位置を変える
			double left = (this.Width - ((130.0 * 2) + 20.0)) / 2;
			// This is computed once from Width: (600 - 280) / 2 = 160 puts OK at 160 and Cancel at
			// 310.
			OK_BUTTON.Margin = new Thickness(left, 540, 0, 0);
			left = left + 130 + 20;
			CANCEL_BUTTON.Margin = new Thickness(left, 540, 0, 0);
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			this.Hide();
			EcoChangeParamManager.WriteParam(filePath, param);
		}
		private void CANCEL_Click(object sender, RoutedEventArgs e)
		{
			this.Hide();
			// The edit window was only hidden before this one opened, so it reappears with the
			// values the user entered.
			srcWindow.ShowDialog();
		}
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}
	}
}
