namespace MelvaVex
{
    // being written by helper "dialogs"
}
