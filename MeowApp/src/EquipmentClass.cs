/*
 * Stand-in for the app's hidden string table EquipmentClass: its member names do not say what the
 * texts are, so none is decoded or guessed. Each member returns its own name.
 */
namespace Meow.App;

public static class EquipmentClass
{
    public static string amount => nameof(amount);
    public static string background => nameof(background);
    public static string bond => nameof(bond);
    public static string brightness => nameof(brightness);
    public static string candela => nameof(candela);
    public static string dock => nameof(dock);
    public static string dollars => nameof(dollars);
    public static string energy => nameof(energy);
    public static string flux => nameof(flux);
    public static string frequency => nameof(frequency);
    public static string gain => nameof(gain);
    public static string gold => nameof(gold);
    public static string ohm => nameof(ohm);
    public static string phasors => nameof(phasors);
    public static string resistance => nameof(resistance);
    public static string short_ => nameof(short_);
    public static string supply => nameof(supply);
    public static string tenBars => nameof(tenBars);
    public static string voltage => nameof(voltage);
    public static string weight => nameof(weight);
    public static string wire => nameof(wire);
}
