/*
 * Lists twelve presets, numbered implicitly 0 to 11 by declaration order.
 */
using System.Windows.Controls;

namespace BelvoRo.UI
{
    public enum KolayTarihPreset
    {
        Bugun, Dun, BuHafta, GecenHafta, BuAy, GecenAy, Son1Ay, Son3Ay, Son6Ay, BuYil, Son1Yil, Ozel
    }
}
