/*
 * Declares the two garage actions: Store and Recall.
 */
namespace RenteTia.Garage
{
    internal enum GarageAction
    {
        Store,
        Recall,
    }
}
