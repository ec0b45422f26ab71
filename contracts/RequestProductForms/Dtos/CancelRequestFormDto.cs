namespace Jalrinix.SparePart.RequestProductForms.Dtos;

/// <summary>Why a form is withdrawn.</summary>
public class CancelRequestFormDto
{
    public string Remark { get; set; }
}
