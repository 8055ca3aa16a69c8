/*
 * Provides localized resource text with a fixed fallback, and configuration names indented two
 * spaces for each ancestor in their parent chain.
 */
using System;
using System.Windows;

using TreehouseModel;

namespace TreehouseFileInterface
{
    public class StringUtils
    {
        public static string FindResource(object objectIn)
        {
            // Any failure, such as a key missing from the application resources, returns the fixed
            // placeholder text instead of throwing.
            try
            {
                return Application.Current.FindResource(objectIn).ToString();
            }
            catch (Exception)
            {
                return "Localized resource string not available for this key!!";
            }
        }

        public static string GetDecoratedConfigName(TreehouseModel.Configuration config)
        {
            if (config == null)
                return "";

            // Example: a configuration whose parent has its own parent gets level 2, so four
            // spaces go before its name.
            int level = 0;
            Configuration parent = config.ParentConfiguration;
            while (parent != null)
            {
                level++;
                parent = parent.ParentConfiguration;
            }

            string indent = "";
            for (int i = 0; i < level; i++)
                indent += "  ";

            return indent + config.Name;
        }
    }
}
