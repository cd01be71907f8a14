// The example host: it does the host's part (game folder, chainloader, menus, input) and no more.
Console.WriteLine("ModConfig Enhance example host: started.");
