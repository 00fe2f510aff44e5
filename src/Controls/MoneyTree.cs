/*
 * Derives from MoneyTreeView without adding anything, so the control can be declared under either
 * name.
 */
using System.Windows;
using WerWirdMillionaer.Domain;

namespace WerWirdMillionaer.Controls;

/// <summary>Alias für <see cref="MoneyTreeView"/>.</summary>
public class MoneyTree : MoneyTreeView
{
    public MoneyTree() : base() { }
}
