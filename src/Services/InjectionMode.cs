/*
 * Enumerates three selectable input injection modes.
 */
namespace AccessibleGameControls.Services;

public enum InjectionMode
{
    Compat,
    Scancode,
    Legacy,
}
