// The host's part (stand-in): BepInEx loads the plug-in from BepInEx/plugins, then the game plays
// a few frames of a booth day with the menu key pressed on one of them.
using System;
using System.IO;
using System.Linq;
using app.ent;
using app.vis;
using BepInEx.Unity.IL2CPP;
using play;
using play.day;
using play.day.booth;
using UnityEngine;

var root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Directory.CreateDirectory(Path.Combine(root, "plugins"));
File.Copy(Path.Combine(AppContext.BaseDirectory, "PapersPleasePlus.dll"), Path.Combine(root, "plugins", "PapersPleasePlus.dll"), true);
IL2CPPChainloader.Run(root);

var day = new Day(1, new StoryState("partie-1"), 8);
var trunk = new Trunk();
var booth = new Booth(day, trunk);
var gameInput = new app.ent.Input();
var drawer = new Drawer();
for (int frame = 0; frame < 4; frame++)
{
    if (frame == 1) UnityEngine.Input.Press(KeyCode.F9);
    Frame.Step(() =>
    {
        gameInput.update();
        booth.update();
        trunk.draw(drawer);
    });
    UnityEngine.Input.Release(KeyCode.F9);
}

Console.WriteLine("---- Panneau ----");
foreach (var text in drawer.items.Select(i => i.item).OfType<Text>().Where(t => t.text != "."))
    Console.WriteLine(text.text);
