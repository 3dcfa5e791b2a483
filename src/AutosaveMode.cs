/*
 * Internal enum with two modes; its default value is RestoreSaveRedeposit, numbered zero.
 */
namespace LocalDeposit;

internal enum AutosaveMode
{
    RestoreSaveRedeposit,
    RestoreOnly,
}
