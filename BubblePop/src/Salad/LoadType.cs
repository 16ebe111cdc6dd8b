/*
 * Three asset load kinds, Normal, PreLoad and Demand, valued 0 to 2.
 */
namespace Salad
{
    public enum LoadType
    {
        Normal,
        PreLoad,
        Demand
    }
}
