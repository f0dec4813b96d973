/*
 * A fixed-size modal form collects an email and password and passes them to the given DirectAuth,
 * either to sign in or to sign out. Both actions start from button clicks, run asynchronously and
 * share the busy flag. Busy sets that flag and locks the inputs and the control box, so a second
 * click or a user close cannot start work that overlaps. The password box is emptied as soon as
 * its text is taken and again on close, so the typed secret stays in the control only until it is
 * submitted.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class NativeAccountDialog : Form {
	readonly DirectAuth auth;
	readonly TextBox email = new TextBox(), password = new TextBox();
	readonly Label message = new Label();
	readonly Button submit = new Button(), close = new Button(), signOut = new Button();
	/// <summary>
	/// Set only through Busy. It guards both handlers against re-entry and makes FormClosing cancel
	/// user closes while an operation is pending.
	/// </summary>
	bool busy;

	internal NativeAccountDialog(DirectAuth auth) {
		this.auth = auth;
		Text = "Račun za naročila · NORRALIO";
		Font = new Font("Segoe UI", 10);
		ClientSize = new Size(490, 405);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Controls.Add(new Label { Text = "Naročila iz Pretoka", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(25, 22) });
		Controls.Add(new Label { Text = "Prijavi se z obstoječo e-pošto in geslom za Pretok.\nPovezava deluje neposredno, tudi ko je Pretok zaprt.", AutoSize = true, Location = new Point(25, 64) });
		Controls.Add(new Label { Text = "E-pošta", AutoSize = true, Location = new Point(25, 122) });
		email.SetBounds(25, 146, 438, 28); email.MaxLength = 254; email.Text = auth.Email ?? "";
		Controls.Add(new Label { Text = "Geslo", AutoSize = true, Location = new Point(25, 188) });
		password.SetBounds(25, 212, 438, 28); password.UseSystemPasswordChar = true; password.MaxLength = 4096;
		message.SetBounds(25, 254, 438, 65); message.ForeColor = Color.FromArgb(72, 85, 95);
		message.Text = auth.HasSession ? "Prijava je shranjena. Za menjavo računa vnesi podatke drugega računa." : "NORRALIO si prijavo varno zapomni za tega uporabnika Windows. ChatGPT račun ni potreben.";
		submit.Text = "Prijava"; submit.SetBounds(25, 336, 112, 34);
		signOut.Text = "Odjava"; signOut.SetBounds(148, 336, 112, 34); signOut.Enabled = auth.CanSignOut;
		close.Text = "Zapri"; close.SetBounds(351, 336, 112, 34); close.DialogResult = DialogResult.Cancel;
		Controls.AddRange(new Control[] { email, password, message, submit, signOut, close });
		AcceptButton = submit; CancelButton = close;
		submit.Click += async (_, __) => await SignIn();
		signOut.Click += async (_, __) => await SignOut();
		// Only UserClosing is cancelled, so shutdown or owner-driven closes still proceed
		// mid-operation. The password is cleared in every case.
		FormClosing += (sender, e) => { password.Clear(); if (busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
	}

	void Busy(bool value) {
		busy = value;
		email.Enabled = password.Enabled = submit.Enabled = !value;
		// Sign-out is re-enabled only if auth still reports it can sign out, so the button follows
		// any state changed by the last call.
		signOut.Enabled = !value && auth.CanSignOut;
		close.Enabled = !value;
		ControlBox = !value;
	}
	async Task SignIn() {
		if (busy) return; Busy(true);
		// The password is copied to a local and the box is emptied before the await, so it does
		// not stay in the control while the request runs.
		message.ForeColor = Color.FromArgb(72, 85, 95); message.Text = "Prijavljam …"; var typedPassword = password.Text; password.Clear();
		try {
			await auth.SignIn(email.Text, typedPassword);
			// The IsDisposed checks guard against the form having been closed while the request
			// ran. Busy(false) must come before Close, because a programmatic Close reports
			// UserClosing and FormClosing would cancel it while busy.
			if (!IsDisposed) { Busy(false); DialogResult = DialogResult.OK; Close(); }
		}
		catch (DirectFailure failure) { if (!IsDisposed) { message.ForeColor = Color.Firebrick; message.Text = failure.Message; } }
		catch (OperationCanceledException) { if (!IsDisposed) message.Text = "Prijava je preklicana."; }
		catch (Exception) { if (!IsDisposed) { message.ForeColor = Color.Firebrick; message.Text = "Prijave ni mogoče dokončati. Preveri povezavo in poskusi znova."; } }
		finally { typedPassword = null; if (!IsDisposed) { password.Clear(); Busy(false); } }
	}
	async Task SignOut() {
		if (busy) return; Busy(true); password.Clear(); message.Text = "Odjavljam …";
		// The email field is cleared only when sign-out succeeds. On failure the entered address
		// stays and the error text is shown instead.
		try { await auth.SignOut(); if (!IsDisposed) { email.Clear(); message.Text = "Odjavljen si. Lokalni razrezi ostanejo na računalniku."; } }
		catch (DirectFailure failure) { if (!IsDisposed) message.Text = failure.Message; }
		catch (Exception) { if (!IsDisposed) message.Text = "Odjava ni bila dokončana. Poskusi znova."; }
		finally { if (!IsDisposed) Busy(false); }
	}
}
