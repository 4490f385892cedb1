namespace MelvaVex
{
    // being written by helper "dialogs"
    public partial class AddAggregate
    {
    }
}
