using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SetupHelper
{
	public class CloseRunningPrograms : Form
	{
		// Process name and display name of each program that has to be closed
		private readonly Dictionary<string, string> _programs = new Dictionary<string, string>();
		private readonly Label _label = new Label();

		public CloseRunningPrograms(bool explorer, bool internetExplorer, bool firefox, bool chrome, bool safari)
		{
			if (explorer)
				_programs["explorer"] = "Windows Explorer";
			if (internetExplorer)
				_programs["iexplore"] = "Internet Explorer";
			if (firefox)
				_programs["firefox"] = "Firefox";
			if (chrome)
				_programs["chrome"] = "Google Chrome";
			if (safari)
				_programs["safari"] = "Safari";

			Text = "Minevio Anywhere Setup";
			ClientSize = new Size(360, 160);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			_label.Dock = DockStyle.Fill;
			_label.Padding = new Padding(10);

			var retry = new Button { Text = "Retry" };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			retry.Click += delegate
			{
				// Continue only when all of the programs have been closed
				if (IsDialogRequired())
					UpdateProgramList();
				else
					DialogResult = DialogResult.OK;
			};
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35, FlowDirection = FlowDirection.RightToLeft };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(retry);
			Controls.Add(_label);
			Controls.Add(buttons);
			AcceptButton = retry;
			CancelButton = cancel;
			Load += delegate { UpdateProgramList(); };
		}

		public bool IsDialogRequired()
		{
			return GetRunningPrograms().Count > 0;
		}

		private List<string> GetRunningPrograms()
		{
			var running = new List<string>();
			foreach (var program in _programs)
			{
				if (Process.GetProcessesByName(program.Key).Length > 0)
					running.Add(program.Value);
			}
			return running;
		}

		private void UpdateProgramList()
		{
			_label.Text = "Please close the following programs to continue setup, then click Retry:\r\n\r\n" + string.Join("\r\n", GetRunningPrograms());
		}
	}
}
