/*
 * Entity row storing one machine identity token, keyed by Id.
 */
using System.ComponentModel.DataAnnotations;

namespace AcDirectX.Converters;

public class ChangedAuthorizeCode
{
    [Key]
    public int Id { get; set; }
    public string MachineIdentityToken { get; set; } = string.Empty;
}
