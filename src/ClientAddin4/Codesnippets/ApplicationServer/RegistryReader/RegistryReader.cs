/*
 * Shows a read-only text dump of chosen registry areas in a resizable window, and can save that
 * dump to a text file. The Read button runs up to three readers, chosen by the checkboxes. Each
 * reader opens fixed keys under HKEY_CLASSES_ROOT, HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER and
 * passes every key it finds to DrillThrough. DrillThrough walks the subkeys recursively while
 * WriteKey prints each key's values. Both raise and lower a shared indent level, so each output
 * line is prefixed with one dotted step per nesting depth. Output keeps building up in the display
 * box until Clear empties it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Security.Principal;
using System.IO;

namespace AMORegistryReader
{
	public class RegistryReader : System.Windows.Forms.Form
	{
        private System.Windows.Forms.CheckBox m_RootKeysCheckbox;
        private System.Windows.Forms.CheckBox m_OfficeKeysCheckbox;
        private System.Windows.Forms.CheckBox m_OptionsKeysCheckbox;
        private System.Windows.Forms.Button m_CloseButton;
        private System.Windows.Forms.Button m_ClearButton;
        private System.Windows.Forms.Button m_ReadButton;
        private System.Windows.Forms.RichTextBox m_DisplayWindow;
        private System.Windows.Forms.Button m_SaveButton;
        /// <summary>
        /// Current nesting depth read by CreateIndentString. Each increment in WriteKey and
        /// DrillThrough is paired with a decrement, so the depth returns to its earlier value once
        /// a key is finished.
        /// </summary>
        private int m_IndentLevel = 0;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public RegistryReader()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only an explicit dispose releases the designer components; the base form is disposed
			// in both cases.
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.m_RootKeysCheckbox = new System.Windows.Forms.CheckBox();
			this.m_OfficeKeysCheckbox = new System.Windows.Forms.CheckBox();
			this.m_OptionsKeysCheckbox = new System.Windows.Forms.CheckBox();
			this.m_CloseButton = new System.Windows.Forms.Button();
			this.m_ClearButton = new System.Windows.Forms.Button();
			this.m_ReadButton = new System.Windows.Forms.Button();
			this.m_DisplayWindow = new System.Windows.Forms.RichTextBox();
			this.m_SaveButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// m_RootKeysCheckbox
			// 
			this.m_RootKeysCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_RootKeysCheckbox.Checked = true;
			this.m_RootKeysCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.m_RootKeysCheckbox.Location = new System.Drawing.Point(8, 8);
			this.m_RootKeysCheckbox.Name = "m_RootKeysCheckbox";
			this.m_RootKeysCheckbox.Size = new System.Drawing.Size(776, 16);
			this.m_RootKeysCheckbox.TabIndex = 0;
			this.m_RootKeysCheckbox.Text = "Include class keys from HKEY_CLASSES_ROOT";
			// 
			// m_OfficeKeysCheckbox
			// 
			this.m_OfficeKeysCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_OfficeKeysCheckbox.Checked = true;
			this.m_OfficeKeysCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.m_OfficeKeysCheckbox.Location = new System.Drawing.Point(8, 24);
			this.m_OfficeKeysCheckbox.Name = "m_OfficeKeysCheckbox";
			this.m_OfficeKeysCheckbox.Size = new System.Drawing.Size(776, 16);
			this.m_OfficeKeysCheckbox.TabIndex = 1;
			this.m_OfficeKeysCheckbox.Text = "Include keys under Microsoft Office";
			// 
			// m_OptionsKeysCheckbox
			// 
			this.m_OptionsKeysCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_OptionsKeysCheckbox.Location = new System.Drawing.Point(8, 40);
			this.m_OptionsKeysCheckbox.Name = "m_OptionsKeysCheckbox";
			this.m_OptionsKeysCheckbox.Size = new System.Drawing.Size(776, 16);
			this.m_OptionsKeysCheckbox.TabIndex = 2;
			this.m_OptionsKeysCheckbox.Text = "Include GARRETRA Add-In for Microsoft Office options keys";
			// 
			// m_CloseButton
			// 
			this.m_CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_CloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_CloseButton.Location = new System.Drawing.Point(712, 352);
			this.m_CloseButton.Name = "m_CloseButton";
			this.m_CloseButton.TabIndex = 4;
			this.m_CloseButton.Text = "Close";
			this.m_CloseButton.Click += new System.EventHandler(this.m_CloseButton_Click);
			// 
			// m_ClearButton
			// 
			this.m_ClearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_ClearButton.Location = new System.Drawing.Point(632, 352);
			this.m_ClearButton.Name = "m_ClearButton";
			this.m_ClearButton.TabIndex = 5;
			this.m_ClearButton.Text = "Clear";
			this.m_ClearButton.Click += new System.EventHandler(this.m_ClearButton_Click);
			// 
			// m_ReadButton
			// 
			this.m_ReadButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.m_ReadButton.Location = new System.Drawing.Point(8, 352);
			this.m_ReadButton.Name = "m_ReadButton";
			this.m_ReadButton.TabIndex = 6;
			this.m_ReadButton.Text = "Read";
			this.m_ReadButton.Click += new System.EventHandler(this.m_ReadButton_Click);
			// 
			// m_DisplayWindow
			// 
			this.m_DisplayWindow.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.m_DisplayWindow.Location = new System.Drawing.Point(8, 64);
			this.m_DisplayWindow.Name = "m_DisplayWindow";
			this.m_DisplayWindow.ReadOnly = true;
			this.m_DisplayWindow.Size = new System.Drawing.Size(776, 280);
			this.m_DisplayWindow.TabIndex = 7;
			this.m_DisplayWindow.Text = "";
			// 
			// m_SaveButton
			// 
			this.m_SaveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.m_SaveButton.Location = new System.Drawing.Point(88, 352);
			this.m_SaveButton.Name = "m_SaveButton";
			this.m_SaveButton.TabIndex = 8;
			this.m_SaveButton.Text = "Save As";
			this.m_SaveButton.Click += new System.EventHandler(this.m_SaveButton_Click);
			// 
			// RegistryReader
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.m_CloseButton;
			this.ClientSize = new System.Drawing.Size(792, 382);
			this.Controls.Add(this.m_SaveButton);
			this.Controls.Add(this.m_DisplayWindow);
			this.Controls.Add(this.m_ReadButton);
			this.Controls.Add(this.m_ClearButton);
			this.Controls.Add(this.m_CloseButton);
			this.Controls.Add(this.m_OptionsKeysCheckbox);
			this.Controls.Add(this.m_OfficeKeysCheckbox);
			this.Controls.Add(this.m_RootKeysCheckbox);
			this.Name = "RegistryReader";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "AMO Registry Reader";
			this.ResumeLayout(false);

		}

		private int IndentLevel
		{
			get { return m_IndentLevel; }
			set { m_IndentLevel = value; }
		}

		[STAThread]
		static void Main()
		{
			// STAThread on Main lets the form and its SaveFileDialog run in a single-threaded
			// apartment.
			Application.Run(new RegistryReader());
		}
		/// <summary>
		/// Appends one ".   " unit per indent level, so at level 2 a line begins with ".   .   ".
		/// </summary>
		private string CreateIndentString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0 ; i < IndentLevel ; ++i)
				sb.Append(".   ");
			return sb.ToString();
		}

		private void WritePair(string name, string val)
		{
			// A null name or value writes nothing, which keeps null values out of the display.
			if (name == null || val == null) return;
			string logLine = string.Format("{0}: {1}", name, val);
			WriteLog(logLine);
		}

		private void WriteLine()
		{
			// The indent comes before the newline, so a separator line still carries the current
			// dots.
			m_DisplayWindow.Text += CreateIndentString();
			m_DisplayWindow.Text += System.Environment.NewLine;
		}

		private void WriteLog(string text)
		{
			if (text == null) return;
			// Each entry becomes one line of indent, text and newline, appended to the display
			// box.
			string logLine = string.Format("{0}{1}{2}", CreateIndentString(), text, System.Environment.NewLine);
			m_DisplayWindow.Text += logLine;
		}


		private void m_CloseButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void m_ClearButton_Click(object sender, System.EventArgs e)
		{
			this.m_DisplayWindow.Text = string.Empty;
		}

		private void m_ReadButton_Click(object sender, System.EventArgs e)
		{
			// An exception stops any readers not yet run and shows its full text in a message box;
			// lines already written stay in the display.
			try
			{
				if (m_RootKeysCheckbox.Checked == true)
					ReadRootKeys();
				if (m_OfficeKeysCheckbox.Checked == true)
					ReadOfficeKeys();
				if (m_OptionsKeysCheckbox.Checked == true)
					ReadOptionsKeys();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
		}

		private void ReadRootKeys()
		{
			WriteLog("======================================================");
			WriteLog(" HKEY_CLASSES_ROOT - PROGIDs");
			WriteLog("======================================================");
			RegistryKey rRootKey = Registry.ClassesRoot;
			try
			{
				string[] keyNames = rRootKey.GetSubKeyNames();
				foreach (string keyName in keyNames)
				{
					// Only root subkeys whose names start with either of these two prefixes are
					// dumped.
					if (keyName.StartsWith("GARRETRA.OfficeAddin.")
						|| keyName.StartsWith("GARRETRA.OIBootStrap.")
						)
					{
						RegistryKey rKey = rRootKey.OpenSubKey(keyName, false);
						if (rKey == null)
							continue;
						DrillThrough(rKey);
						rKey.Close();
					}
				}
				
				WriteLine();
				WriteLog("======================================================");
				WriteLog(" HKEY_CLASSES_ROOT - CLSIDs");
				WriteLog("======================================================");
				RegistryKey rCLSIDKey = rRootKey.OpenSubKey("CLSID", false);
				if (rCLSIDKey != null)
				{
					// Three fixed CLSID subkeys are looked up; any that is absent is skipped with
					// no output.
					string[] clsidStrs=new string[3]{
														"{0B2D1624-5506-4E26-B1D5-535EF8E2D1C5}",
														"{C433A7A8-AFBB-4189-8FD1-2875C85910DA}",
														"{CCE93BCE-C7CA-4A8A-8F0A-F84023622254}"
													};
                    foreach (string clsid in clsidStrs)
					{
						RegistryKey rKey = rCLSIDKey.OpenSubKey(clsid, false);
						if (rKey == null)
							continue;
						DrillThrough(rKey);
						rKey.Close();
					}
					rCLSIDKey.Close();
				}

				// No heading is written for this type library key, so its dump follows straight
				// after the CLSID section.
				RegistryKey rTypeLibKey = rRootKey.OpenSubKey("TypeLib", false);
				if (rTypeLibKey != null)
				{
					string typelibStr = "{9E9CE404-E32F-4DEC-BC01-292916642B95}";
					RegistryKey rKey = rTypeLibKey.OpenSubKey(typelibStr, false);
					if (rKey != null)
					{
						DrillThrough(rKey);
						rKey.Close();
					}
				}
			}
			finally
			{
				// Runs even if enumeration throws, so the trailing separator line is written
				// before the exception reaches the Read handler.
				if (rRootKey != null)
					rRootKey.Close();
				WriteLine();
			}

		}

		private void ReadOfficeKeys()
		{
			// The same three relative paths are read first from LocalMachine and then from
			// CurrentUser; an absent path adds nothing under its heading.
			string [] officeProducts = new string[3] 
			{
				@"Software\Microsoft\Office\Excel\Addins",
				@"Software\Microsoft\Office\Word\Addins",
				@"Software\Microsoft\Office\PowerPoint\Addins"
			};
			WriteLog("======================================================");
			WriteLog(" Office RegistryKeys - Local Machine");
			WriteLog("======================================================");
			foreach (string keyName in officeProducts)
			{
				RegistryKey rKey = Registry.LocalMachine.OpenSubKey(keyName, false);
				if (rKey == null)
					continue;
				DrillThrough(rKey);
				rKey.Close();
			}

			WriteLine();
			
			WriteLog("======================================================");
			WriteLog(" Office RegistryKeys - Current User");
			WriteLog("======================================================");
			foreach (string keyName in officeProducts)
			{
				RegistryKey rKey = Registry.CurrentUser.OpenSubKey(keyName, false);
				if (rKey == null)
					continue;
				DrillThrough(rKey);
				rKey.Close();
			}

			WriteLine();
		}

		private void ReadOptionsKeys()
		{
			// One path is read under both hives; if the key is missing, only the heading and a
			// separator line appear.
			string optionKeyName = @"Software\GARRETRA Institute Inc.\Add-In for Microsoft Office";
			WriteLog("======================================================");
			WriteLog(" GARRETRA Add-In for Microsoft Office LocalMachine Settings");
			WriteLog("======================================================");
			RegistryKey rKey = Registry.LocalMachine.OpenSubKey(optionKeyName, false);
			if (rKey != null)
			{
				DrillThrough(rKey);
				rKey.Close();
			}
			WriteLine();
			
			WriteLog("======================================================");
			WriteLog(" GARRETRA Add-In for Microsoft Office Options");
			WriteLog("======================================================");
			rKey = Registry.CurrentUser.OpenSubKey(optionKeyName, false);
			if (rKey != null)
			{
				DrillThrough(rKey);
				rKey.Close();
			}

			WriteLine();
		}

		/// <summary>
		/// Prints the key's full name, then its values one level deeper, and restores the level
		/// before returning.
		/// </summary>
		private void WriteKey(RegistryKey rKey)
		{
			WriteLog(rKey.Name);
			++IndentLevel;
			string [] valueNames = rKey.GetValueNames();
			foreach (string valueName in valueNames)
			{
				object val = rKey.GetValue(valueName);
				string stringVal = null;

				// Only string, int and bool values are shown; other types, such as byte arrays or
				// string arrays, are skipped.
				if (val is string)
					stringVal = rKey.GetValue(valueName) as string;
				else if (val is int)
					stringVal = ((int)(val)).ToString();
				else if (val is bool)
					stringVal = ((bool)(val)).ToString();
				else
					continue;
				// An empty value name is the key's default value, which is shown as "(Default)".
				if (valueName.Length == 0)
					WritePair("(Default)", stringVal);
				else
					WritePair(valueName, stringVal);
			}
			--IndentLevel;
		}

		/// <summary>
		/// Writes a separator, the key and its values, then recurses into each subkey one level
		/// deeper. For a key with a child and a grandchild, the names print at depths 0, 1 and 2,
		/// and each key's values print one level below that key.
		/// </summary>
		private void DrillThrough(RegistryKey rKey)
		{
			WriteLine();

			WriteKey(rKey);
			++IndentLevel;
			string [] subKeyNames = rKey.GetSubKeyNames();
			foreach (string subKeyName in subKeyNames)
			{
				// Subkeys that cannot be opened are skipped; each opened subkey is closed after
				// its whole subtree has been written.
				RegistryKey subRegistryKey = rKey.OpenSubKey(subKeyName, false);
				if (subRegistryKey == null)
					continue;
				DrillThrough(subRegistryKey);
				subRegistryKey.Close();
			}
			--IndentLevel;
		}

		/// <summary>
		/// Writes the display text unchanged to the file the user picks; cancelling the dialog
		/// writes nothing.
		/// </summary>
		private void m_SaveButton_Click(object sender, System.EventArgs e)
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.FileName = "AmoRegistry.txt";
			dialog.Filter = "Text files (*.txt)|*.txt";
			DialogResult result = dialog.ShowDialog(this);
			if (result == DialogResult.OK)
			{
				Stream stream = dialog.OpenFile();
				// StreamWriter uses its default UTF-8 encoding for the saved text.
				StreamWriter sw = new StreamWriter(stream);
				sw.Write(m_DisplayWindow.Text);
				sw.Close();
				stream.Close();
			}
		}
	}
}
