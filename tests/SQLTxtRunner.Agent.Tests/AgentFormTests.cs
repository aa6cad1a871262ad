using SQLTxtRunner.Agent;

namespace SQLTxtRunner.Tests;

public class AgentFormTests
{
    private const string Waiting = "Conectado · esperando solicitudes de la web.";

    [Fact]
    public void ASavedProfileFillsTheWindowAndItsButtonStartsAndStopsTheAgent()
    {
        using var portal = new Portal("SELECT 1 AS uno");
        var saved = portal.Profile();
        ProfileStore.Save(saved);
        string[]? fields = null;
        var seen = new List<string>();
        var thread = new Thread(() =>
        {
            using var form = new AgentForm();
            var controls = form.Controls[0].Controls;
            var button = controls.OfType<Button>().Single();
            var status = controls.OfType<Label>().Last();
            // Shown fires once the window is up, so the fields are read and the agent started with
            // the message loop already running.
            form.Shown += (_, _) => { fields = controls.OfType<TextBox>().Select(box => box.Text).ToArray(); button.PerformClick(); };
            var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            timer.Tick += (_, _) =>
            {
                if (seen.LastOrDefault() != status.Text) seen.Add(status.Text);
                // The stop click comes only once the portal reports the job completed, and the
                // resulting status closes the form.
                if (status.Text == Waiting && button.Text == "Detener" && portal.Job().GetProperty("state").GetString() == "completed") button.PerformClick();
                if (status.Text == "Detenido por el usuario.") form.Close();
            };
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), string.Join(" | ", seen));
        // Only TextBoxes are read, in the form's field order, so the two checkboxes are not
        // compared.
        Assert.Equal([saved.Portal, saved.Token, saved.Server, saved.Database, saved.User, saved.Password], fields);
        Assert.Equal(saved, ProfileStore.Load());
        Assert.Contains(Waiting, seen);
        Assert.Equal("Detenido por el usuario.", seen.Last());
    }
}
