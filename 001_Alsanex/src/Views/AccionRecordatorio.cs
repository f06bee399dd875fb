/*
 * Lists two reminder actions, Ver and Video, with fixed values 0 and 1.
 */
namespace Alsanex.Views;

public enum AccionRecordatorio
{
    Ver = 0,
    Video = 1,
}
