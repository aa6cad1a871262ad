/*
 * A WinForms window that edits a connection profile, saves it with ProfileStore and runs
 * AgentWorker on a pool thread until its button is pressed again. The constructor lays out one
 * label per field in a two-column table and fills the fields from a saved profile. OnConnect keeps
 * the running CancellationTokenSource, which decides whether a click starts or stops and which
 * Lock mirrors in the enabled fields and the button text. Report carries worker status text back
 * to the UI thread.
 */
namespace SQLTxtRunner.Agent;

public sealed class AgentForm : Form
{
    private readonly TextBox portal = new(), token = new() { UseSystemPasswordChar = true }, server = new(), database = new(),
        user = new(), password = new() { UseSystemPasswordChar = true };
    private readonly CheckBox windows = new() { Text = "Autenticación de Windows", AutoSize = true },
        trust = new() { Text = "Confiar en el certificado del servidor", AutoSize = true };
    private readonly Button connect = new() { Text = "Conectar", AutoSize = true };
    private readonly Label status = new() { Text = "Desconectado.", AutoSize = true };
    private readonly Control[] fields;
    /// <summary>
    /// Non-null only while the agent runs; a click then cancels it instead of starting a second
    /// run.
    /// </summary>
    private CancellationTokenSource? running;

    public AgentForm()
    {
        Text = "SQLTxtRunner · Agente web";
        ClientSize = new Size(560, 330);
        fields = [portal, token, server, database, windows, user, password, trust];
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Paired by index with fields, so both arrays must keep the same order; the two checkboxes
        // carry their own text and take empty labels.
        string[] labels = ["Portal (URL)", "Token", "Servidor SQL", "Base de datos", "", "Usuario", "Contraseña", ""];
        for (var i = 0; i < fields.Length; i++)
        {
            layout.Controls.Add(new Label { Text = labels[i], AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(fields[i]);
            fields[i].Dock = DockStyle.Fill;
        }
        // Row fields.Length is the first row after the fields, so the button sits under them in
        // the right column.
        layout.Controls.Add(connect, 1, fields.Length);
        layout.Controls.Add(status, 0, fields.Length + 1);
        layout.SetColumnSpan(status, 2);
        Controls.Add(layout);
        // With no profile loaded the fields keep their empty defaults.
        if (ProfileStore.Load() is { } saved)
        {
            (portal.Text, token.Text, server.Text, database.Text) = (saved.Portal, saved.Token, saved.Server, saved.Database);
            (windows.Checked, user.Text, password.Text, trust.Checked) = (saved.Windows, saved.User, saved.Password, saved.Trust);
        }
        connect.Click += OnConnect;
    }

    // The button connects with the profile in the fields, or stops the agent while it runs.
    private async void OnConnect(object? sender, EventArgs e)
    {
        if (running != null) { running.Cancel(); return; }
        // running and stop are the same source, so a second click cancels this run's token; using
        // disposes it when the handler returns.
        using var stop = running = new CancellationTokenSource();
        Lock(true);
        try
        {
            var profile = new Profile(portal.Text, token.Text, server.Text, database.Text, windows.Checked, user.Text, password.Text, trust.Checked);
            ProfileStore.Save(profile);
            // Task.Run keeps the blocking worker off the UI thread and its exceptions come back
            // through await; a cancellation the user did not ask for falls to the general catch
            // and shows its message.
            await Task.Run(() => AgentWorker.Run(profile, Report, stop.Token));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { Report("Detenido por el usuario."); }
        catch (Exception ex) { Report(ex.Message); }
        // Reached after success and after either catch, so the window is always unlocked for the
        // next click.
        running = null;
        Lock(false);
    }

    private void Lock(bool locked)
    {
        foreach (var field in fields) field.Enabled = !locked;
        connect.Text = locked ? "Detener" : "Conectar";
    }

    // AgentWorker reports from other threads.
    private void Report(string text)
    {
        // BeginInvoke posts without waiting, so the worker thread is never blocked on the UI
        // thread.
        if (InvokeRequired) BeginInvoke(new Action(() => status.Text = text));
        else status.Text = text;
    }
}
