/*
 * Marker type that names the "SparePart" localization resource.
 */
using Volo.Abp.Localization;

namespace Jalrinix.SparePart.Localization;

[LocalizationResourceName("SparePart")]
public class SparePartResource
{
}
