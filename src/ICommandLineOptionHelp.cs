/*
 * Declares the help and required-flag queries that each listed option exposes.
 */
namespace Syrofen.DendriticDesigner
{
    public interface ICommandLineOptionHelp
    {
        string GetCommandLineOptionHelp();
        bool GetCommandLineOptionIsRequired();
    }
}
