/*
 * Exposes one process-wide instance through a public static field; the class itself holds no state
 * or logic.
 */
using BridaRoBL;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;


namespace BridaRo.Utils
{
    public class NamedPipeMgrToUi
    {
        public static NamedPipeMgrToUi Instance = new NamedPipeMgrToUi();

        public NamedPipeMgrToUi()
        {

        }
    }

    
}
