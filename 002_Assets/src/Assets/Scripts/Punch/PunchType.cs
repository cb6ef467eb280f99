/// <summary>
/// Punch kinds plus two slip moves; Jab is the zero value.
/// </summary>
public enum PunchType
{
    Jab,
    Cross,
    LeadHook,
    RearHook,
    LeadUppercut,
    RearUppercut,
    LeadBody,
    RearBody,
    SlipIn,
    SlipBack,
}
