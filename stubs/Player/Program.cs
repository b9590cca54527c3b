// Stand-in for the Unity player: boots the game (desktop, or a portrait phone with --phone) and reads one
// command a line until the input ends: wait N, key K, click TEXT, click X Y, swipe DIR, focus off|on,
// sdk pause|resume, screen. Lines starting with # are comments.
using System;
using UnityEngine;

var phone = Array.IndexOf(args, "--phone") >= 0;
using var host = new PlayerHost(typeof(GameManager).Assembly, phone);
host.Frame();
Console.WriteLine($"Vibecat: {(phone ? "phone 1080x1920" : "desktop 1280x720")}, 60 frames a second. Type commands; 'screen' shows the UI.");
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        Console.Write(host.Run(line));
    }
    catch (ArgumentException e)
    {
        Console.WriteLine("? " + e.Message);
    }
}
