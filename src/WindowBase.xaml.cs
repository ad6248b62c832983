/*
 * Empty base window class that application windows can inherit from.
 */
using System.Windows;

namespace ObbeVel
{
    public class WindowBase : Window
    {
    }
}
