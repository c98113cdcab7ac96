/*
 * Lets the user edit launcher settings, starting from defaults taken from the current directory
 * and then overridden by the existing parameter file. OK checks the code base, fills empty paths,
 * builds a parameter object and opens the confirmation window, which does the writing. The window
 * hides instead of closing, because closing it kills the process. Cancel and the uninstall choices
 * end the process with Environment.Exit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Text.RegularExpressions;
using EcoChange;

namespace EcoChangeStart
{
	/// <summary>
	/// MakeParamFileWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MakeParamFileWindow : Window
	{
		/// <summary>
		/// currentDir is joined directly to file names, so it is expected to end with a separator;
		/// filePath is the parameter file inside it.
		/// </summary>
		private string currentDir, filePath;

		public MakeParamFileWindow( string currentDir)
		{
			InitializeComponent();

			//初期化
			this.currentDir = currentDir;
			// filePath must be set before loadParam reads it, and init runs first so that values
			// from the file override its defaults.
			this.filePath = currentDir + ProgramConst.PARAM_FILE_NAME;

			//初期化
			this.init();

			//param.cfgを読む
			this.loadParam();

			//ウィンドウ幅が変わったらボタンの位置を変える
			double left = (this.Width - ((130.0 * 3) + (20.0 * 2))) / 2;
			// This is computed once from Width: (600 - 430) / 2 = 85 puts OK at 85, Cancel at 235
			// and Uninstall at 385.
			OK_BUTTON.Margin = new Thickness(left, 490, 0, 0);
			left = left + 130 + 20;
			CANCEL_BUTTON.Margin = new Thickness(left, 490, 0, 0);
			left = left + 130 + 20;
			DELETE_ECOCHANGE_BUTTON.Margin = new Thickness(left, 490, 0, 0);
		}

		//初期化処理
		private void init()
		{
			this.locale_combo_box.ItemsSource = new KeyValueItem<string, string>[] {
				new KeyValueItem<string, string>("ja",ProgramConst.LOCALE_DIC["ja"])
				, new KeyValueItem<string, string>("en",ProgramConst.LOCALE_DIC["en"])
			};
			// When the Japanese entry's display text is "Japanese", the English item at index 1 is
			// preselected; otherwise the Japanese item at index 0 is.
			if (ProgramConst.LOCALE_DIC["ja"].Equals("Japanese"))
			{
				this.locale_combo_box.SelectedIndex = 1;
			}
			else
			{
				this.locale_combo_box.SelectedIndex = 0;
			}

			this.code_base_text.Placeholder = ResourceManager.get("PH_CODE_BASE");
			this.java_path_text.Placeholder = ResourceManager.get("PH_JAVA_PATH");
			this.other_param_text.Placeholder = ResourceManager.get("PH_OTHER_PARAM");
			this.proxy_host_text.Placeholder = "";
			this.proxy_port_text.Placeholder = "";
			this.proxy_user_text.Placeholder = "";
			this.app_class_text.Placeholder = ResourceManager.get("PH_APP_CLASS");

			this.ui_scale_combo_box.ItemsSource = new KeyValueItem<string, string>[] {
				new KeyValueItem<string, string>("1.0",ProgramConst.SCALE_DIC["1.0"])
				, new KeyValueItem<string, string>("1.1",ProgramConst.SCALE_DIC["1.1"])
				, new KeyValueItem<string, string>("1.3",ProgramConst.SCALE_DIC["1.3"])
				, new KeyValueItem<string, string>("1.5",ProgramConst.SCALE_DIC["1.5"])
			};
			this.ui_scale_combo_box.SelectedIndex = 0;

			// Drops currentDir's final character, the separator that filePath relies on; an empty
			// currentDir would make Substring throw.
			this.home_path_text.Text = this.currentDir.Substring(0, this.currentDir.Length - 1);
			this.java_path_text.Text = this.currentDir + ProgramConst.DEFAULT_JRE_PATH;
		}

		//OKボタン押下
		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// Because && binds tighter than ||, the input is rejected when it is empty or matches
			// none of the four patterns. Those patterns are http or https, anything in between,
			// then the fixed ending with or without a final slash.
			if (this.code_base_text.Text.Equals("")
				|| (!Regex.IsMatch(this.code_base_text.Text, "^http://.*ecochange$")
				&& !Regex.IsMatch(this.code_base_text.Text, "^https://.*ecochange$"))
				&& !Regex.IsMatch(this.code_base_text.Text, "^http://.*ecochange/$")
				&& !Regex.IsMatch(this.code_base_text.Text, "^https://.*ecochange/$"))
			{
				System.Windows.Forms.MessageBox.Show(
					ResourceManager.get("MES_START_PARAM_URL")
					, ResourceManager.get("MES_START_PARAM_TITLE"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return;
			}
			//ホームパスが未入力ならカレントディレクトリ
			if (this.home_path_text.Text.Equals(""))
			{
				this.home_path_text.Text = this.currentDir.Substring(0, this.currentDir.Length - 1);
			}
			//javaパスが未入力ならデフォルトパス
			if (this.java_path_text.Text.Equals(""))
			{
				this.java_path_text.Text = this.currentDir + ProgramConst.DEFAULT_JRE_PATH;
			}

			this.Hide();
			EcoChangeParam param = new EcoChangeParam();
			param.Locale = this.locale_combo_box.SelectedValue.ToString();
			param.CodeBase = this.code_base_text.Text;
			param.HomePath = this.home_path_text.Text;
			param.JavaPath = this.java_path_text.Text;
			param.UIScale = this.ui_scale_combo_box.SelectedValue.ToString();
			param.OtherParam = this.other_param_text.Text;

			param.ProxyHost = this.proxy_host_text.Text;
			param.ProxyPort = this.proxy_port_text.Text;
			param.ProxyUser = this.proxy_user_text.Text;
			param.ProxyPassword = this.proxy_password_text.Password;
			param.LibAction = this.lib_action_text.Text;
			param.AppClass = this.app_class_text.Text;
			param.JavaParam = this.java_param_text.Text;

			// CalcAppClass may rewrite AppClass, so copying it back keeps this window in step if
			// the user cancels from the confirmation.
			Program.CalcAppClass(param);
			this.app_class_text.Text = param.AppClass;
			Window confirm = new MakeParamFileConfirmWindow(param, filePath, this);
			confirm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			confirm.Title = "EcoChange version : " + ProgramConst.VERSION;
			confirm.ShowDialog();
		}

		//キャンセルボタン押下
		private void CANCEL_Click(object sender, RoutedEventArgs e)
		{
			this.Hide();
            System.Environment.Exit(0);
        }

		//param.cfgを読む
		private void loadParam()
		{
			// Locale and UI scale are applied only when present, and the home and Java paths only
			// when non-empty. An empty library action falls back to DEFAULT_LIB_ACTION, and the
			// other fields are copied as read, replacing any defaults.
			EcoChangeParam param = EcoChangeParamManager.ReadParam(filePath);

			if (param.Locale != null) { this.locale_combo_box.SelectedValue = param.Locale; };
			this.code_base_text.Text = param.CodeBase;
			if (!string.IsNullOrEmpty(param.HomePath)) { this.home_path_text.Text = param.HomePath; };
			if (!string.IsNullOrEmpty(param.JavaPath)) { this.java_path_text.Text = param.JavaPath; };
			if (param.UIScale != null) { this.ui_scale_combo_box.SelectedValue = param.UIScale; };
			this.other_param_text.Text = param.OtherParam;

			this.proxy_host_text.Text = param.ProxyHost;
			this.proxy_port_text.Text = param.ProxyPort;
			this.proxy_user_text.Text = param.ProxyUser;
			this.proxy_password_text.Password = param.ProxyPassword;

			if (!string.IsNullOrEmpty(param.LibAction))
			{
				this.lib_action_text.Text = param.LibAction;
			}
			else
			{
				this.lib_action_text.Text = ProgramConst.DEFAULT_LIB_ACTION;
			}
			this.app_class_text.Text = param.AppClass;
			this.java_param_text.Text = param.JavaParam;
		}
		//画面をクローズするイベント
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Windows in this flow are hidden rather than closed, so closing this one by its frame
			// ends the process.
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}

		//フォルダごと削除ボタン押下
		private void DELETE_ECOCHANGE_FILE_Click(object sender, RoutedEventArgs e)
		{
			// No is the default button, so pressing Enter uninstalls without deleting the folder.
			System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(
				ResourceManager.get("MES_UNINSTALL"), ResourceManager.get("MES_UNINSTALL_TITLE")
				, System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Exclamation
				, System.Windows.Forms.MessageBoxDefaultButton.Button2);
			if (result == System.Windows.Forms.DialogResult.Yes)
			{
				Console.WriteLine(ResourceManager.get("SELECT_YES"));
				//アプリのフォルダなら削除する
				System.IO.DirectoryInfo parent = System.IO.Directory.GetParent(filePath);
				// Yes deletes the parameter file's folder recursively, but only when its name is
				// APP_FOLDER. Yes and No both then start the Windows Installer uninstall and exit,
				// while Cancel does nothing.
				if (parent.Name == ProgramConst.APP_FOLDER)
				{
					parent.Delete(true);
				}
				//アンインストールモードを起動
				System.Diagnostics.Process.Start("msiexec.exe", "/uninstall " + ProgramConst.PRODUCT_CODE);
				System.Environment.Exit(0);
			}
			else if (result == System.Windows.Forms.DialogResult.No)
			{
				Console.WriteLine(ResourceManager.get("SELECT_NO"));
				//アンインストールモードを起動
				System.Diagnostics.Process.Start("msiexec.exe", "/uninstall " + ProgramConst.PRODUCT_CODE);
				System.Environment.Exit(0);
			}
			else if (result == System.Windows.Forms.DialogResult.Cancel)
			{
				Console.WriteLine(ResourceManager.get("SELECT_CANCEL"));
			}
		}

		//homeKeyUp
		private void home_path_KeyUp(object sender, KeyEventArgs e)
		{
			string homePath = this.home_path_text.Text;
			// For C:\apps a backslash is appended, giving C:\apps\ plus DEFAULT_JRE_PATH, and an
			// empty box gives DEFAULT_JRE_PATH alone. Every key release overwrites any Java path
			// typed by hand.
			if (0 < homePath.Length)
			{
				string lastChar = homePath.Substring(homePath.Length - 1, 1);
				if (!lastChar.Equals("\\") && !lastChar.Equals("/"))
				{
					homePath += @"\";
				}
				this.java_path_text.Text = homePath + ProgramConst.DEFAULT_JRE_PATH;
			}
			else
			{
				this.java_path_text.Text = ProgramConst.DEFAULT_JRE_PATH;
			}
		}

	}

}
