// Stand-in for the ASCOM device interfaces, which no registry here serves: only the members that the
// Alpaca endpoints in AlpacaDevices.cs call, and the StateValue type that the drivers name.
using System.Collections.Generic;

namespace ASCOM.Common.DeviceInterfaces
{
    /// <summary>The members every Alpaca device answers.</summary>
    public interface IAscomDevice
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        IList<string> SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw = false);
        bool CommandBool(string command, bool raw = false);
        string CommandString(string command, bool raw = false);
    }

    public interface IFocuserV4 : IAscomDevice
    {
        bool Absolute { get; }
        bool IsMoving { get; }
        int MaxIncrement { get; }
        int MaxStep { get; }
        int Position { get; }
        double StepSize { get; }
        bool TempComp { get; set; }
        bool TempCompAvailable { get; }
        double Temperature { get; }
        void Halt();
        void Move(int position);
    }

    public interface IRotatorV4 : IAscomDevice
    {
        bool CanReverse { get; }
        bool IsMoving { get; }
        float MechanicalPosition { get; }
        float Position { get; }
        bool Reverse { get; set; }
        float StepSize { get; }
        float TargetPosition { get; }
        void Halt();
        void Move(float position);
        void MoveAbsolute(float position);
        void MoveMechanical(float position);
        void Sync(float position);
    }

    /// <summary>One named value of a device's state; the drivers only name the type.</summary>
    public class StateValue
    {
    }
}
