// Stand-in for the desktop game-companion client that loads the plug-ins: it creates one plug-in
// class, prints what its events raise, and calls its members from lines read on standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace PluginHost
{
    public static class Program
    {
        private static readonly JavaScriptSerializer s_Json = new JavaScriptSerializer();

        /// <summary>
        /// PluginHost &lt;full class name&gt;, then one line a call: &lt;member&gt; [argument ...].
        /// </summary>
        public static int Main(string[] args)
        {
            var type = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
                .Select(file => Assembly.LoadFrom(file).GetType(args[0]))
                .FirstOrDefault(found => found != null);
            if (type == null)
            {
                Console.WriteLine("No plug-in class " + args[0]);
                return 1;
            }

            var plugin = Activator.CreateInstance(type);
            foreach (var pluginEvent in type.GetEvents().Where(e => e.EventHandlerType == typeof(Action<object>)))
            {
                var name = pluginEvent.Name;
                pluginEvent.AddEventHandler(plugin, new Action<object>(payload => Print(name, payload)));
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 2);
                try
                {
                    Call(plugin, words[0], words.Length > 1 ? words[1] : "");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + (ex.InnerException ?? ex).Message);
                }
            }

            (plugin as IDisposable)?.Dispose();
            return 0;
        }

        /// <summary>
        /// Calls a method, with the arguments converted to its parameter types and a printing
        /// callback for each Action&lt;object&gt; parameter, or prints a property's value.
        /// </summary>
        private static void Call(object plugin, string member, string arguments)
        {
            var method = plugin.GetType().GetMethod(member);
            var property = plugin.GetType().GetProperty(member);
            if (method != null)
            {
                var parameters = method.GetParameters();
                var values = arguments.Split(new[] { ' ' }, parameters.Count(p => p.ParameterType != typeof(Action<object>)), StringSplitOptions.RemoveEmptyEntries);
                int next = 0;
                method.Invoke(plugin, parameters.Select(p => p.ParameterType == typeof(Action<object>)
                    ? new Action<object>(result => Print("callback", result))
                    : Convert.ChangeType(values[next++], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
            }
            else if (property != null)
            {
                Print(member, property.GetValue(plugin));
            }
            else
            {
                Console.WriteLine("Unknown member: " + member);
            }
        }

        private static void Print(string label, object payload)
        {
            Console.WriteLine(label + ": " + (payload as string ?? s_Json.Serialize(payload)));
        }
    }
}
