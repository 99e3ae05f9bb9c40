// Stand-in for the Pokédex app (Pokedex.exe inside a release): a window that shows the arguments it was
// started with (--game=, --layout=, --update) and stays open until it is closed.
using System;
using System.Windows.Forms;

static class Pokedex
{
    [STAThread]
    static void Main(string[] args)
    {
        string started = "Pokédex stand-in started with: " + string.Join(" ", args);
        Console.WriteLine(started);
        var form = new Form { Text = "Pokédex", Width = 640, Height = 240 };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = started });
        Application.Run(form);
    }
}
