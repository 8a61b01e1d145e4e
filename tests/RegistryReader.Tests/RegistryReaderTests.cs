/*
 * Tests the AMO registry reader window end to end against a throwaway on-disk registry.
 * ScratchRegistry wipes the scratch folder and lays a fixed set of class, Office add-in and
 * options keys, and xUnit builds that one fixture for the whole RegistryReaderTests class. Each
 * test opens the real form, flips check boxes away from their defaults, clicks its buttons and
 * checks the display text. Modal windows are driven by a polling timer. A test that changes the
 * shared registry puts it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AMORegistryReader.Tests
{
	/// <summary>
	/// Lays the add-in's keys as Mono keeps its registry on disk (a folder a key, its values in values.xml),
	/// in the scratch folder that scratch-registry.runsettings points the test host at.
	/// </summary>
	public class ScratchRegistry : IDisposable
	{
		/// <summary>
		/// The folder that holds MONO_REGISTRY_PATH. Machine keys go under its machine folder and
		/// current-user keys under home/.mono/registry, and the whole folder is deleted both on
		/// start and on Dispose.
		/// </summary>
		public readonly string Root = Path.GetDirectoryName(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));

		public ScratchRegistry()
		{
			// Refuses to run unless HOME is Root/home, which keeps current-user reads and writes
			// inside the scratch tree. The delete below then clears anything a previous run left.
			if (Root == null || Environment.GetEnvironmentVariable("HOME") != Path.Combine(Root, "home"))
				throw new InvalidOperationException("Run with scratch-registry.runsettings, never on the real registry.");
			if (Directory.Exists(Root))
				Directory.Delete(Root, true);
			// The string, int and bytearray values let tests check which value kinds the reader
			// prints. The clsid subkey laid next holds the CLSID as its default value.
			ProgId("GARRETRA.OfficeAddin.Connect", "<value name='' type='string'>Office add-in</value><value name='Version' type='int'>3</value><value name='Blob' type='bytearray'>AAE=</value>");
			Lay("machine/ClassesRoot/garretra.officeaddin.connect/clsid", "<value name='' type='string'>{0B2D1624-5506-4E26-B1D5-535EF8E2D1C5}</value>");
			ProgId("GARRETRA.OIBootStrap.Loader", "");
			ProgId("Other.Program", "");
			// The first three CLSIDs belong to the add-in, and the tests expect them listed. The
			// all-zero-prefixed one must not appear in the output.
			foreach (string clsid in new string[] { "0b2d1624-5506-4e26-b1d5-535ef8e2d1c5", "c433a7a8-afbb-4189-8fd1-2875c85910da", "cce93bce-c7ca-4a8a-8f0a-f84023622254", "00000000-0000-0000-0000-00000000aaaa" })
				Lay("machine/ClassesRoot/clsid/{" + clsid + "}", "");
			Lay("machine/ClassesRoot/typelib/{9e9ce404-e32f-4dec-bc01-292916642b95}/1.0", "");
			// Excel and PowerPoint add-in keys go under the machine hive, and Word's goes under
			// the user hive, so the tests can check the machine-then-user order.
			Lay("machine/LocalMachine/software/microsoft/office/excel/addins/garretra.officeaddin.connect", "<value name='LoadBehavior' type='int'>3</value>");
			Lay("machine/LocalMachine/software/microsoft/office/powerpoint/addins/garretra.officeaddin.connect", "");
			Lay("home/.mono/registry/CurrentUser/software/microsoft/office/word/addins/garretra.officeaddin.connect", "");
			// Options keys. The tests expect InstallDir under the machine key and Language under
			// the user key.
			Lay("machine/LocalMachine/software/garretra institute inc./add-in for microsoft office", "<value name='InstallDir' type='string'>C:\\AMO</value>");
			Lay("home/.mono/registry/CurrentUser/software/garretra institute inc./add-in for microsoft office", "<value name='Language' type='string'>en</value>");
		}

		private void Lay(string key, string values)
		{
			string folder = Path.Combine(Root, key);
			Directory.CreateDirectory(folder);
			// Each key folder gets its own values.xml. An empty values string gives an empty
			// values element, meaning a key with no values.
			File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + values + "</values>");
		}

		// A ProgID as Windows lists it: its folder in its own case, and the lower-case name Mono opens as a link to it.
		private void ProgId(string name, string values)
		{
			Lay("machine/ClassesRoot/" + name, values);
			// The link target is the bare folder name, so it resolves relative to ClassesRoot.
			// WaitForExit makes sure the link exists before any read.
			Process.Start("ln", string.Format("-s {0} {1}/machine/ClassesRoot/{2}", name, Root, name.ToLowerInvariant())).WaitForExit();
		}

		public void Dispose()
		{
			// Also removes saved.txt written by the Save As test.
			Directory.Delete(Root, true);
		}
	}

	public class RegistryReaderTests : IClassFixture<ScratchRegistry>
	{
		private static readonly string NL = Environment.NewLine;
		/// <summary>
		/// Frames each section header as a line of 54 '=' above and below the title.
		/// </summary>
		private static readonly string Rule = new string('=', 54);
		private readonly ScratchRegistry m_Registry;

		public RegistryReaderTests(ScratchRegistry registry)
		{
			m_Registry = registry;
		}

		private static void Press(Form form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
		}

		private static RegistryReader Show(params string[] toggledBoxes)
		{
			RegistryReader form = new RegistryReader();
			form.Show();
			foreach (string box in toggledBoxes)
				((CheckBox)form.Controls[box]).Checked ^= true;
			return form;
		}

		private static string Read(params string[] toggledBoxes)
		{
			// Disposing the form afterwards means no window survives into the next test.
			using (RegistryReader form = Show(toggledBoxes))
			{
				Press(form, "m_ReadButton");
				return form.Controls["m_DisplayWindow"].Text;
			}
		}

		// Acts on a window once it is open, while the caller waits in Application.Run or ShowDialog.
		private static void WhenOpen(Func<Form, bool> match, Action<Form> act)
		{
			// A Forms timer ticks on the UI thread inside whatever message loop is running,
			// including the nested loop of a modal dialog.
			Timer timer = new Timer();
			timer.Interval = 200;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
				if (form == null)
					return;
				// Disposed before act runs, so later ticks cannot act twice, even while act itself
				// opens another loop.
				timer.Dispose();
				act(form);
			};
			timer.Start();
		}

		private static IEnumerable<Control> All(Control parent)
		{
			// Flattens the control tree depth-first, with each control listed before its own
			// children.
			return parent.Controls.Cast<Control>().SelectMany(c => new Control[] { c }.Concat(All(c)));
		}

		private static void AssertInOrder(string text, params string[] parts)
		{
			int at = 0;
			foreach (string part in parts)
			{
				// Each search starts after the previous match, so parts must appear in sequence
				// without overlapping. For "A B A" with parts "B","A", B is found at 2 and A at 4.
				int found = text.IndexOf(part, at, StringComparison.Ordinal);
				Assert.True(found >= 0, "'" + part + "' not found in order in:" + NL + text);
				at = found + part.Length;
			}
		}

		[Fact]
		public void MainOpensTheWindowAndCloseEndsTheProgram()
		{
			string[] seen = null;
			// Registered before Invoke, because the entry point blocks in its message loop until
			// Close ends the program.
			WhenOpen(form => form is RegistryReader, form =>
			{
				seen = new string[] { form.Text }.Concat(form.Controls.Cast<Control>().Select(c => c.GetType().Name + " " + c.Text)).ToArray();
				Press(form, "m_CloseButton");
			});
			// The null argument array matches an entry point that takes no parameters.
			typeof(RegistryReader).Assembly.EntryPoint.Invoke(null, null);
			Assert.Equal(new string[] {
				"AMO Registry Reader", "Button Save As", "RichTextBox ", "Button Read", "Button Clear", "Button Close",
				"CheckBox Include GARRETRA Add-In for Microsoft Office options keys",
				"CheckBox Include keys under Microsoft Office", "CheckBox Include class keys from HKEY_CLASSES_ROOT" }, seen);
		}

		[Fact]
		public void EscapeClosesTheWindow()
		{
			using (RegistryReader form = Show())
			{
				// ProcessDialogKey is protected, so reflection feeds it Escape directly. A
				// modeless form that closes is disposed.
				typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { Keys.Escape });
				Assert.True(form.IsDisposed);
			}
		}

		[Fact]
		public void ReadListsTheAddInsClassKeysOnly()
		{
			string text = Read();
			// Default boxes: the class section lists the three CLSIDs and the typelib in order,
			// and the typelib's 1.0 subkey is indented under it. All of this comes before the
			// Office section.
			AssertInOrder(text, " HKEY_CLASSES_ROOT - PROGIDs", " HKEY_CLASSES_ROOT - CLSIDs",
				@"HKEY_CLASSES_ROOT\clsid\{0b2d1624-5506-4e26-b1d5-535ef8e2d1c5}",
				@"HKEY_CLASSES_ROOT\clsid\{c433a7a8-afbb-4189-8fd1-2875c85910da}",
				@"HKEY_CLASSES_ROOT\clsid\{cce93bce-c7ca-4a8a-8f0a-f84023622254}",
				@"HKEY_CLASSES_ROOT\typelib\{9e9ce404-e32f-4dec-bc01-292916642b95}" + NL,
				@".   HKEY_CLASSES_ROOT\typelib\{9e9ce404-e32f-4dec-bc01-292916642b95}\1.0", " Office RegistryKeys");
			// The trailing NL pins the line end, so a subkey line such as ...connect\clsid cannot
			// satisfy the check.
			AssertInOrder(text, " PROGIDs", @"HKEY_CLASSES_ROOT\garretra.oibootstrap.loader" + NL, " CLSIDs");
			AssertInOrder(text, " PROGIDs", @"HKEY_CLASSES_ROOT\garretra.officeaddin.connect" + NL, " CLSIDs");
			Assert.DoesNotContain("other.program", text);
			Assert.DoesNotContain("aaaa", text);
		}

		[Fact]
		public void ReadListsTheOfficeAddinsKeysOfTheMachineThenTheUser()
		{
			// Unticking the class box leaves only the Office section.
			string text = Read("m_RootKeysCheckbox");
			AssertInOrder(text, " Office RegistryKeys - Local Machine",
				@"HKEY_LOCAL_MACHINE\software\microsoft\office\excel\addins" + NL,
				@"HKEY_LOCAL_MACHINE\software\microsoft\office\powerpoint\addins" + NL,
				" Office RegistryKeys - Current User",
				@"HKEY_CURRENT_USER\software\microsoft\office\word\addins" + NL);
			Assert.DoesNotContain("HKEY_CLASSES_ROOT", text);
		}

		[Fact]
		public void ReadListsTheOptionsKeysOfTheMachineThenTheUserWhenTicked()
		{
			// Unticks class and Office, and ticks options.
			string text = Read("m_RootKeysCheckbox", "m_OfficeKeysCheckbox", "m_OptionsKeysCheckbox");
			AssertInOrder(text, " GARRETRA Add-In for Microsoft Office LocalMachine Settings",
				@"HKEY_LOCAL_MACHINE\software\garretra institute inc.\add-in for microsoft office" + NL + @".   InstallDir: C:\AMO",
				" GARRETRA Add-In for Microsoft Office Options",
				@"HKEY_CURRENT_USER\software\garretra institute inc.\add-in for microsoft office" + NL + ".   Language: en");
		}

		[Fact]
		public void ClearEmptiesTheText()
		{
			using (RegistryReader form = Show())
			{
				Press(form, "m_ReadButton");
				Assert.NotEqual("", form.Controls["m_DisplayWindow"].Text);
				Press(form, "m_ClearButton");
				Assert.Equal("", form.Controls["m_DisplayWindow"].Text);
			}
		}

		[Fact]
		public void SaveAsWritesTheTextIntoTheFileNamedInTheDialogAndCancelWritesNothing()
		{
			string saved = Path.Combine(m_Registry.Root, "saved.txt");
			Environment.CurrentDirectory = m_Registry.Root;
			using (RegistryReader form = Show())
			{
				Press(form, "m_ReadButton");
				foreach (string button in new string[] { "Cancel", "Save" })
				{
					// Root starts with no files. On the second round this proves that Cancel wrote
					// nothing.
					Assert.Empty(Directory.GetFiles(m_Registry.Root));
					// The dialog is any open form other than the main window.
					WhenOpen(dialog => dialog != form, dialog =>
					{
						// The combo box still showing the default name "AmoRegistry.txt" is the
						// file-name field. It is replaced with a full path inside Root.
						All(dialog).First(c => c is ComboBox && c.Text == "AmoRegistry.txt").Text = saved;
						((Button)All(dialog).First(c => c is Button && c.Text == button)).PerformClick();
					});
					// The click opens the dialog modally. The timer acts on it from inside that
					// loop.
					Press(form, "m_SaveButton");
				}
				Assert.Equal(form.Controls["m_DisplayWindow"].Text, File.ReadAllText(saved));
			}
		}

		[Fact]
		public void ReadShowsStringAndDwordValuesOnlyAndIndentsSubkeys()
		{
			string text = Read();
			string key = @"HKEY_CLASSES_ROOT\garretra.officeaddin.connect";
			Assert.Contains(NL + key + NL, text);
			Assert.Contains(NL + ".   (Default): Office add-in" + NL, text);
			Assert.Contains(NL + ".   Version: 3" + NL, text);
			Assert.DoesNotContain("Blob", text);
			// Each nesting level adds one ".   " prefix. A subkey is preceded by an indented blank
			// line, and its values are indented one level deeper than the subkey.
			Assert.Contains(NL + ".   " + NL + ".   " + key + @"\clsid" + NL + ".   .   (Default): {0B2D1624-5506-4E26-B1D5-535EF8E2D1C5}" + NL, text);
		}

		[Fact]
		public void AnUntickedBoxLeavesItsSectionOut()
		{
			// With all three boxes unticked, not even a header is written.
			Assert.Equal("", Read("m_RootKeysCheckbox", "m_OfficeKeysCheckbox"));
		}

		[Fact]
		public void AKeyThatIsNotThereLeavesItsSectionHeaderAlone()
		{
			string optionKeyName = @"Software\GARRETRA Institute Inc.\Add-In for Microsoft Office";
			// Registry.CurrentUser resolves to the scratch tree's user hive.
			Registry.CurrentUser.DeleteSubKeyTree(optionKeyName);
			try
			{
				string text = Read("m_RootKeysCheckbox", "m_OfficeKeysCheckbox", "m_OptionsKeysCheckbox");
				// The header is framed by Rule lines and followed by a blank line, with no key
				// listed after it.
				Assert.EndsWith(NL + Rule + NL + " GARRETRA Add-In for Microsoft Office Options" + NL + Rule + NL + NL, text);
			}
			finally
			{
				// Restores the key, since the fixture is shared with the other tests.
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(optionKeyName))
					key.SetValue("Language", "en");
			}
		}

		[Fact]
		public void ASecondReadListsTheClassKeysAgain()
		{
			using (RegistryReader form = Show("m_OfficeKeysCheckbox"))
			{
				Press(form, "m_ReadButton");
				Press(form, "m_ReadButton");
				string text = form.Controls["m_DisplayWindow"].Text;
				// Two matches show that a second Read appends to the text and lists the class keys
				// again.
				Assert.Equal(2, Regex.Matches(text, Regex.Escape(@"HKEY_CLASSES_ROOT\garretra.officeaddin.connect" + NL)).Count);
				Assert.Equal(2, Regex.Matches(text, Regex.Escape(@"HKEY_CLASSES_ROOT\clsid\{cce93bce-c7ca-4a8a-8f0a-f84023622254}")).Count);
			}
		}
	}
}
