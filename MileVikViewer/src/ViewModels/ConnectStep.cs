/*
 * Names the stages of the connect flow, from hub list to two-factor prompt.
 */
namespace MileVik.Viewer.ViewModels;

public enum ConnectStep
{
    Hubs,
    AddHub,
    SignIn,
    TwoFactor,
}
