// Stand-in for the game client, a host program that can't be had: it prints what the launcher
// started it with, then exits.
using System;
using System.IO;

internal static class Client
{
    static void Main(string[] args)
    {
        Console.WriteLine("Client started with: " + string.Join(" ", args));
        Console.WriteLine("Working directory: " + Directory.GetCurrentDirectory());
        Console.WriteLine("USERPROFILE: " + Environment.GetEnvironmentVariable("USERPROFILE"));
    }
}
