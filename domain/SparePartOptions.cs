namespace Jalrinix.SparePart;

/// <summary>Settings of the module, read from the "SparePart" section of the host's settings.</summary>
public class SparePartOptions
{
    /// <summary>Whether forms wait for the workflow's approval.</summary>
    public bool IsFlowableRequired { get; set; }
}
