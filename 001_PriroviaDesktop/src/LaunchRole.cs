/*
 * The three roles a launch can take, one of which is refusal.
 */
namespace Prirovia.Desktop;

public enum LaunchRole
{
    Controller,
    Host,
    Refuse
}
