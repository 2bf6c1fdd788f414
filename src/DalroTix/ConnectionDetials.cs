namespace DalroTix
{
    /// <summary>A hub's network endpoint; equal by value, so repeats can be removed.</summary>
    public record ConnectionDetials(string IPAddress, int PortNumber);
}
