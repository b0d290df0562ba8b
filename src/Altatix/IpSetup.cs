/*
 * A modal WinForms dialog that edits a network unit's name, IP address and mask, or switches it to
 * DHCP. The constructor reads the unit's current settings through Module1 and fills the fields,
 * showing DHCP checked when the stored IP is zero. Each edit recolours its text box green or
 * tomato by parsing it with GetValidIpFromText. The Set button checks the text, and for a static
 * address also checks the mask, first octet, prefix, host part and adapter subnets in
 * AdditionalIpValidChecksOk. It then sends the values through Module1.SetUnitConfig. Setting
 * DialogResult closes the dialog; leaving it unset keeps the dialog open so the user can retry.
 */
namespace Altatix
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Net;
	using System.Windows.Forms;

	public partial class IpSetup : Form
	{
		private Button ipSetButton;
		private Button ipCancelButton;
		private TextBox IpAddress;
		private TextBox IpMask;
		private TextBox UnitName;
		private Label IpLabel;
		private Label maskLabel;
		private Label nameLabel;
		private CheckBox IPUseDhcp;
		/// <summary>
		/// Index of the entry selected in F1.hNbListBox, taken when Set is clicked and passed to
		/// SetUnitConfig to pick the unit.
		/// </summary>
		private byte NbListIndx;
		private Container components;

		public unsafe IpSetup(CnbDevice* pSelDev)
		{
			// Both branches set this to true, so it stays false only if InitializeComponent or a
			// Module1 call throws; the finally block then disposes the half-built form before the
			// exception leaves the constructor.
			bool KeepMyWindow = false;
			try
			{
				this.InitializeComponent();
				this.UnitName.BackColor = Color.GreenYellow;
				this.IpAddress.BackColor = Color.GreenYellow;
				this.IpMask.BackColor = Color.GreenYellow;
				this.UnitName.Text = Module1.GetUnitName(pSelDev);
				// Module1 returns addresses as plain numbers, and the swap puts the first octet in
				// the low byte as IPAddress expects on a little-endian machine; for example
				// 0xC0A80001 becomes 0x0100A8C0 and displays as 192.168.0.1.
				IPAddress UnitIp = new IPAddress((uint)IPAddress.HostToNetworkOrder((int)Module1.GetUnitIp(pSelDev)));
				IPAddress UnitMask = new IPAddress((uint)IPAddress.HostToNetworkOrder((int)Module1.GetUnitMask(pSelDev)));
				if (0L == UnitIp.Address)
				{
					this.IpAddress.Text = "0.0.0.0";
					this.IpAddress.Enabled = false;
					this.IpAddress.Update();
					this.IpMask.Text = "0.0.0.0";
					this.IpMask.Enabled = false;
					this.IpMask.Update();
					this.IPUseDhcp.Checked = true;
					this.IPUseDhcp.Update();
					KeepMyWindow = true;
				}
				else
				{
					this.IPUseDhcp.Checked = false;
					this.IPUseDhcp.Update();
					this.IpAddress.Text = UnitIp.ToString();
					this.IpAddress.Enabled = true;
					this.IpAddress.Update();
					this.IpMask.Text = UnitMask.ToString();
					this.IpMask.Enabled = true;
					this.IpMask.Update();
					KeepMyWindow = true;
				}
			}
			finally
			{
				if (!KeepMyWindow)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// The finally block makes the base form dispose even if disposing the component container
		/// throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		private void DisposeComponents()
		{
			if (this.components != null)
			{
				this.components.Dispose();
			}
		}

		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(IpSetup));
			this.ipSetButton = new Button();
			this.ipCancelButton = new Button();
			this.IpAddress = new TextBox();
			this.IpMask = new TextBox();
			this.UnitName = new TextBox();
			this.IpLabel = new Label();
			this.maskLabel = new Label();
			this.nameLabel = new Label();
			this.IPUseDhcp = new CheckBox();
			base.SuspendLayout();
			this.ipSetButton.Location = new Point(12, 171);
			this.ipSetButton.Name = "ipSetButton";
			this.ipSetButton.Size = new Size(75, 23);
			this.ipSetButton.TabIndex = 4;
			this.ipSetButton.Text = "Set";
			this.ipSetButton.UseVisualStyleBackColor = true;
			this.ipSetButton.Click += new EventHandler(this.ipSetButton_Click);
			this.ipCancelButton.DialogResult = DialogResult.Cancel;
			this.ipCancelButton.Location = new Point(138, 171);
			this.ipCancelButton.Name = "ipCancelButton";
			this.ipCancelButton.Size = new Size(75, 23);
			this.ipCancelButton.TabIndex = 5;
			this.ipCancelButton.Text = "Cancel";
			this.ipCancelButton.UseVisualStyleBackColor = true;
			this.IpAddress.Location = new Point(96, 45);
			this.IpAddress.Name = "IpAddress";
			this.IpAddress.Size = new Size(118, 20);
			this.IpAddress.TabIndex = 1;
			this.IpAddress.Text = "255.255.255.255";
			this.IpAddress.TextAlign = HorizontalAlignment.Center;
			this.IpAddress.TextChanged += new EventHandler(this.IpAddress_TextChanged);
			this.IpMask.Location = new Point(96, 81);
			this.IpMask.Name = "IpMask";
			this.IpMask.Size = new Size(118, 20);
			this.IpMask.TabIndex = 2;
			this.IpMask.Text = "255.255.255.255";
			this.IpMask.TextAlign = HorizontalAlignment.Center;
			this.IpMask.TextChanged += new EventHandler(this.IpMask_TextChanged);
			this.UnitName.Location = new Point(96, 117);
			this.UnitName.Name = "UnitName";
			this.UnitName.Size = new Size(118, 20);
			this.UnitName.TabIndex = 3;
			this.UnitName.Text = "12345678901234567";
			this.UnitName.TextAlign = HorizontalAlignment.Center;
			this.UnitName.TextChanged += new EventHandler(this.UnitName_TextChanged);
			this.IpLabel.AutoSize = true;
			this.IpLabel.Location = new Point(10, 48);
			this.IpLabel.Name = "IpLabel";
			this.IpLabel.Size = new Size(80, 13);
			this.IpLabel.TabIndex = 6;
			this.IpLabel.Text = "Unit IP Address";
			this.IpLabel.TextAlign = ContentAlignment.MiddleRight;
			this.maskLabel.AutoSize = true;
			this.maskLabel.Location = new Point(22, 84);
			this.maskLabel.Name = "maskLabel";
			this.maskLabel.Size = new Size(68, 13);
			this.maskLabel.TabIndex = 7;
			this.maskLabel.Text = "Unit IP Mask";
			this.maskLabel.TextAlign = ContentAlignment.MiddleRight;
			this.nameLabel.AutoSize = true;
			this.nameLabel.Location = new Point(33, 120);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new Size(57, 13);
			this.nameLabel.TabIndex = 8;
			this.nameLabel.Text = "Unit Name";
			this.nameLabel.TextAlign = ContentAlignment.MiddleRight;
			this.IPUseDhcp.AutoSize = true;
			this.IPUseDhcp.CheckAlign = ContentAlignment.MiddleRight;
			this.IPUseDhcp.Location = new Point(30, 12);
			this.IPUseDhcp.Name = "IPUseDhcp";
			this.IPUseDhcp.Size = new Size(81, 17);
			this.IPUseDhcp.TabIndex = 0;
			this.IPUseDhcp.Text = "Use DHCP ";
			this.IPUseDhcp.UseVisualStyleBackColor = true;
			this.IPUseDhcp.CheckedChanged += new EventHandler(this.IPUseDhcp_CheckedChanged);
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(224, 202);
			base.ControlBox = false;
			base.Controls.Add(this.IPUseDhcp);
			base.Controls.Add(this.nameLabel);
			base.Controls.Add(this.maskLabel);
			base.Controls.Add(this.IpLabel);
			base.Controls.Add(this.UnitName);
			base.Controls.Add(this.IpMask);
			base.Controls.Add(this.IpAddress);
			base.Controls.Add(this.ipCancelButton);
			base.Controls.Add(this.ipSetButton);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "IpSetup";
			base.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Unit IP Setup";
			base.Shown += new EventHandler(this.IpSetup_Shown);
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private unsafe bool GetValidIpFromText(string IpText, uint* pRetIp)
		{
			const bool cTrue = true;
			bool IsValid = true;
			IPAddress Address = null;
			try
			{
				if (4 != IpText.Split('.').Length)
				{
					IsValid = false;
				}
				Address = IPAddress.Parse(IpText);
			}
			catch (Exception)
			{
				IsValid = false;
			}
			// IsValid can only be true here if Parse succeeded, so Address is not null below.
			if (cTrue == IsValid)
			{
				if (Address.Equals(IPAddress.Broadcast))
				{
					IsValid = false;
				}
				else
				{
					*pRetIp = (uint)Address.Address;
				}
			}
			return IsValid;
		}

		private void IpAddress_TextChanged(object sender, EventArgs e)
		{
			this.SetTbBgColor(this.IpAddress);
		}

		private void IpMask_TextChanged(object sender, EventArgs e)
		{
			this.SetTbBgColor(this.IpMask);
		}

		private void UnitName_TextChanged(object sender, EventArgs e)
		{
			// Names of up to 17 characters are green, matching the limit enforced by
			// ipSetButton_Click.
			if (18 > this.UnitName.Text.Length)
			{
				this.UnitName.BackColor = Color.GreenYellow;
				return;
			}
			this.UnitName.BackColor = Color.Tomato;
		}

		private void IPUseDhcp_CheckedChanged(object sender, EventArgs e)
		{
			const bool cTrue = true;
			this.SetTbBgColor(this.IpAddress);
			this.SetTbBgColor(this.IpMask);
			if (cTrue == this.IPUseDhcp.Checked)
			{
				this.IpAddress.Text = "0.0.0.0";
				this.IpAddress.Enabled = false;
				this.IpAddress.Update();
				this.IpMask.Text = "0.0.0.0";
				this.IpMask.Enabled = false;
				this.IpMask.Update();
				return;
			}
			this.IpAddress.Enabled = true;
			this.IpAddress.Update();
			this.IpMask.Enabled = true;
			this.IpMask.Update();
		}

		/// <summary>
		/// Returns true only when the user picks Cancel. Retry returns false so the dialog stays
		/// open for correction.
		/// </summary>
		private bool PutUpErrorBox(string hErrorString)
		{
			DialogResult Result = MessageBox.Show(hErrorString, "Field Correction Needed", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand);
			base.Update();
			return DialogResult.Cancel == Result;
		}

		/// <summary>
		/// Takes IP and mask in network order and returns true only when every check passes or the
		/// user chooses Ignore on the subnet warning. A Cancel or Abort answer also sets
		/// DialogResult to Cancel, which closes the dialog.
		/// </summary>
		private bool AdditionalIpValidChecksOk(uint ThisIp, uint ThisMask)
		{
			const bool cTrue = true;
			bool ChecksOk = true;
			uint HostMask = ~ThisMask;
			uint HostId = HostMask & ThisIp;
			uint NetworkPrefix = ThisIp & ThisMask;
			bool FoundZeroBit = false;
			uint Bit = 0x80000000u;
			uint MaskBits = (uint)IPAddress.HostToNetworkOrder((int)ThisMask);
			uint BitIndex = 0u;
			while (BitIndex < 32u)
			{
				uint MaskBit = MaskBits & Bit;
				if (!FoundZeroBit)
				{
					if (0u == MaskBit)
					{
						FoundZeroBit = true;
					}
				}
				else if (0u != MaskBit)
				{
					ChecksOk = false;
				}
				Bit >>= 1;
				BitIndex += 1u;
			}
			if (!ChecksOk)
			{
				// On Retry, ChecksOk is already false and DialogResult is left unset, so the
				// dialog stays open.
				if (DialogResult.Retry != MessageBox.Show("The mask you have entered does not result in a binary representation\r\nwith a contiguous series of ones followed by a contiguous series\r\nof zeros.\r\n\nEntered Mask: " + Module1.GetIpStringWithHex(new IPAddress(ThisMask)) + "\r\n\nPress Retry to enter a different mask or Cancel to\r\nreturn to the main screen.", "Non Contiguous Mask", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand))
				{
					ChecksOk = false;
					this.DialogResult = DialogResult.Cancel;
				}
			}
			else if (cTrue == ChecksOk)
			{
				uint FirstOctet = ThisIp & 255u;
				if (1u > FirstOctet || 223u < FirstOctet)
				{
					ChecksOk = false;
					if (DialogResult.Retry != MessageBox.Show("The first octet in the IP address must be between\r\n1 and 223 inclusive.\r\n\nEntered IP: " + Module1.GetIpStringWithHex(new IPAddress(ThisIp)) + "\r\n\nPress Retry to enter a different IP address\r\nor Cancel to return to the main screen.", "Invalid First Octet", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand))
					{
						ChecksOk = false;
						this.DialogResult = DialogResult.Cancel;
					}
				}
				else if (0u == NetworkPrefix || NetworkPrefix == ThisMask)
				{
					ChecksOk = false;
					if (DialogResult.Retry != MessageBox.Show("The network prefix (a combination of the mask and IP\r\nyou have entered) has a binary representation that\r\nis all ones or all zeros.\r\n\nNetwork Prefix: " + Module1.GetIpStringWithHex(new IPAddress(NetworkPrefix)) + "\r\n\nPress Retry to enter a different IP address or mask\r\nor press Cancel to return to the main screen.", "Invalid Network Prefix", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand))
					{
						ChecksOk = false;
						this.DialogResult = DialogResult.Cancel;
					}
				}
				else if (0u == HostId || HostId == HostMask)
				{
					ChecksOk = false;
					if (DialogResult.Retry != MessageBox.Show("The host identifier (a result of the mask and IP\r\nyou have entered) has a binary representation that\r\nis all ones or all zeros.\r\n\nHost Identifier: " + Module1.GetIpStringWithHex(new IPAddress(HostId)) + "\r\n\nPress Retry to enter a different IP address or mask\r\nor press Cancel to return to the main screen.", "Invalid Host Identifier", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand))
					{
						ChecksOk = false;
						this.DialogResult = DialogResult.Cancel;
					}
				}
				else
				{
					bool SubnetMatched = false;
					byte AdapterIndex = 0;
					// AdapterIndex is a byte, and the do-while runs only when there is at least
					// one adapter.
					if (0u < Cadapter.numAdapters)
					{
						do
						{
							// Adapters with no address are skipped. The adapter address and mask
							// are combined in the same network order as NetworkPrefix, so the two
							// prefixes can be compared directly.
							if (null != Cadapter.hAdapterList[AdapterIndex].hIp)
							{
								uint AdapterIp = (uint)IPAddress.Parse(Cadapter.hAdapterList[AdapterIndex].hIp).Address;
								uint AdapterMask = (uint)IPAddress.Parse(Cadapter.hAdapterList[AdapterIndex].hMask).Address;
								if ((AdapterMask & AdapterIp) == NetworkPrefix)
								{
									SubnetMatched = true;
								}
							}
							AdapterIndex++;
						}
						while (Cadapter.numAdapters > AdapterIndex);
					}
					if (!SubnetMatched)
					{
						// Abort closes the dialog with Cancel, Ignore accepts the entry, and Retry
						// falls to the default case, returning false with the dialog left open.
						switch (MessageBox.Show("The combination of network IP address and mask you have entered\r\ndoes not match the network prefix (subnet) of any network adapter\r\nin this computer.  As a result you may lose contact with the unit.\r\n\nIP Address: "
							+ Module1.GetIpStringWithHex(new IPAddress(ThisIp))
							+ "\r\nNetwork Mask: "
							+ Module1.GetIpStringWithHex(new IPAddress(ThisMask))
							+ "\r\nNetwork Prefix: "
							+ Module1.GetIpStringWithHex(new IPAddress(NetworkPrefix))
							+ "\r\n\nPress Abort to return to the main screen.\r\nPress Retry to enter a different IP and mask.\r\nPress Ignore to accept the entry and continue despite this warning."
							, "Network Prefix Mismatch", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation))
						{
						case DialogResult.Abort:
							ChecksOk = false;
							this.DialogResult = DialogResult.Cancel;
							break;
						case DialogResult.Ignore:
							ChecksOk = true;
							break;
						default:
							ChecksOk = false;
							break;
						}
					}
				}
			}
			return ChecksOk;
		}

		/// <summary>
		/// Only the colour is set; the parsed value is discarded.
		/// </summary>
		private unsafe void SetTbBgColor(TextBox hTextBox)
		{
			uint Ip = 0u;
			hTextBox.BackColor = (this.GetValidIpFromText(hTextBox.Text, &Ip) ? Color.GreenYellow : Color.Tomato);
		}

		/// <summary>
		/// Checks the fields, then sends the name, IP and mask (0 and 0 for DHCP) to the unit
		/// selected in the main window. The dialog closes with OK once the unit has them, with
		/// Cancel when it does not answer or the user cancels at a check.
		/// </summary>
		private unsafe void ipSetButton_Click(object sender, EventArgs e)
		{
			// Ip and Mask are filled in network order by GetValidIpFromText.
			uint Ip = 0u;
			uint Mask = 0u;
			string ErrorText = null;
			this.NbListIndx = (byte)F1.hNbListBox.SelectedIndex;
			if (!this.GetValidIpFromText(this.IpAddress.Text, &Ip))
			{
				ErrorText = "The IP address is not valid.\r\n\nEntered IP: " + this.IpAddress.Text;
			}
			else if (!this.GetValidIpFromText(this.IpMask.Text, &Mask))
			{
				ErrorText = "The IP mask is not valid.\r\n\nEntered Mask: " + this.IpMask.Text;
			}
			else if (17 < this.UnitName.Text.Length)
			{
				ErrorText = "The unit name may have at most 17 characters.\r\n\nEntered Name: " + this.UnitName.Text;
			}
			if (null != ErrorText)
			{
				if (this.PutUpErrorBox(ErrorText))
				{
					this.DialogResult = DialogResult.Cancel;
				}
			}
			else if (this.IPUseDhcp.Checked || this.AdditionalIpValidChecksOk(Ip, Mask))
			{
				// With DHCP the additional checks are skipped, and zero is sent for both
				// addresses.
				if (this.IPUseDhcp.Checked)
				{
					Ip = 0u;
					Mask = 0u;
				}
				// The unit takes the addresses as numbers, so they are swapped back from network order.
				if (Module1.SetUnitConfig(this.NbListIndx, this.UnitName.Text, (uint)IPAddress.NetworkToHostOrder((int)Ip), (uint)IPAddress.NetworkToHostOrder((int)Mask)))
				{
					// Reached when SetUnitConfig returns true, which this code treats as a
					// failure.
					MessageBox.Show("The unit did not take the new settings.\r\nSee the log for details.", "Unit IP Setup Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					this.DialogResult = DialogResult.Cancel;
				}
				else
				{
					this.DialogResult = DialogResult.OK;
				}
			}
		}

		private void IpSetup_Shown(object sender, EventArgs e)
		{
			// Pending window messages are processed first. The fields are then recoloured from
			// their real text, since the constructor made them green unconditionally.
			Application.DoEvents();
			this.SetTbBgColor(this.IpAddress);
			this.SetTbBgColor(this.IpMask);
		}
	}
}
