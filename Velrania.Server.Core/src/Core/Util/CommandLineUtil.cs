/*
 * Reads and masks switches of the form name or name=value in a command-line array. TryGetArgValue
 * and GetArgValue find the single argument that is the name or starts with name= and strip the
 * name= prefix, and MaskArgValue calls GetArgValue to hide the value behind asterisks.
 */
#region

using System.Collections.Generic;
using System.Linq;

#endregion

namespace Velrania.Server.Core.Util
{
    public static class CommandLineUtil
    {
        public static bool TryGetArgValue(string[] args, string name, System.Type type, ref object value)
        {
            // Matches on the lowercased, trimmed argument, so name must be lowercase to match;
            // SingleOrDefault throws if more than one argument starts with name. Example:
            // "-hosts=a,b" with type string[] yields {"a","b"}.
            var arg = args.SingleOrDefault(x => IsArg(x.ToLower().Trim(), name));

            if (arg != null)
            {
                if (type == typeof(string[]))
                {
                    value = arg.Replace(name + "=", "").Split(',').ToArray();
                }
                else
                    if (type == typeof(bool?))
                    {
                        // For bool? the presence of the switch means true, and any value written
                        // after it is ignored.
                        value = true;
                    }
                    else
                    {
                        value = arg.Replace(name + "=", "");
                    }

                return true;
            }

            return false;
        }

        public static T GetArgValue<T>(this string[] args, string name)
        {
            var arg = args.SingleOrDefault(x => IsArg(x.ToLower().Trim(), name));

            if (arg != null)
            {
                if (typeof(T) == typeof(bool))
                {
                    return (T)(object)true;
                }

                return (T)(object)arg.Replace(name + "=", "");
            }

            if (typeof(T) == typeof(bool))
            {
                return (T)(object)false;
            }

            // A missing non-bool argument yields null, so T must be string or another reference
            // type, since a present value is cast from a string.
            return (T)(object)null;
        }

        // The argument is the name itself or the name followed by "=", so /dataport does not
        // take /dataport_restrict=false.
        private static bool IsArg(string arg, string name)
        {
            return arg.StartsWith(name) && (arg.Length == name.Length || name.EndsWith("=") || arg[name.Length] == '=');
        }

        public static void MaskArgValue<T>(ref string[] args, string name)
        {
            IList<string> list = args.ToList();

            var arg = list.SingleOrDefault(x => x.StartsWith(name));

            if (arg != null)
            {
                // The matched argument is removed and its masked form is appended at the end, so
                // argument order changes; for example "-pwd=abc" becomes "-pwd=***".
                list.Remove(arg);

                if (typeof(T) == typeof(bool))
                {
                    list.Add(name);
                }
                else
                {
                    var value = new string('*', ((object)GetArgValue<T>(args, name) as string).Length);
                    list.Add(string.Format("{0}={1}", name, value));
                }
            }

            args = list.ToArray();
        }
    }
}
