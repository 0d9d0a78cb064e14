// Working replacement of Server Devcommands' BindManager, as far as the plugin patches it at run time.
using System.Collections.Generic;
using UnityEngine;

namespace ServerDevcommands
{
    public static class BindManager
    {
        /// <summary>Key binds: the key and the console command it runs.</summary>
        public static readonly List<KeyValuePair<KeyCode, string>> Binds = new List<KeyValuePair<KeyCode, string>>();

        /// <summary>The commands whose key went down this frame (the plugin empties this while its window has text focus).</summary>
        public static List<string> GetBestKeyCommands()
        {
            var commands = new List<string>();
            foreach (var bind in Binds)
                if (Input.GetKeyDown(bind.Key)) commands.Add(bind.Value);
            return commands;
        }
    }
}
