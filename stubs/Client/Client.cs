// Stand-in for the game client: a window that shows the arguments it was started with and its
// working folder, so the launcher's Play can be seen to work. It is not the game.
using System;
using System.Windows.Forms;

static class Client
{
    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form();
        form.Text = "Game client";
        form.ClientSize = new System.Drawing.Size(480, 120);
        Label label = new Label();
        label.Dock = DockStyle.Fill;
        label.Text = "Arguments: " + string.Join(" ", args) + "\nFolder: " + Environment.CurrentDirectory;
        form.Controls.Add(label);
        Application.Run(form);
    }
}
