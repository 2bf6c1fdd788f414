// Stand-in for the ASCOM Alpaca device API library, which no registry here serves. It serves the
// loaded focusers and rotators at /api/v1/{type}/{DeviceNumber}/{member}: GET for properties, PUT
// with form fields for setters and methods. Every reply is the Alpaca JSON object; a thrown
// exception becomes its ErrorNumber (an ASCOM exception's own number, any other 0x500) and
// ErrorMessage.
using ASCOM.Common.DeviceInterfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;

namespace ASCOM.Alpaca
{
    public static class DeviceManager
    {
        private static readonly Dictionary<int, IFocuserV4> focusers = new Dictionary<int, IFocuserV4>();
        private static readonly Dictionary<int, IRotatorV4> rotators = new Dictionary<int, IRotatorV4>();
        private static readonly JsonSerializerOptions replyOptions = new JsonSerializerOptions();
        private static int serverTransactionId;

        public static void LoadFocuser(int deviceNumber, IFocuserV4 focuser) => focusers[deviceNumber] = focuser;

        public static void LoadRotator(int deviceNumber, IRotatorV4 rotator) => rotators[deviceNumber] = rotator;

        /// <summary>
        /// Unlike the Alpaca API, this stub maps only the device members listed here. It serves no
        /// management or discovery routes and none of the V4 members Connect, Disconnect,
        /// Connecting or DeviceState.
        /// </summary>
        public static void MapAlpacaDevices(this IEndpointRouteBuilder app)
        {
            // An unknown device number makes the dictionary throw KeyNotFoundException, which
            // Reply turns into error 0x500 in a normal reply. The Alpaca API instead answers a
            // device number it does not serve with HTTP 400.
            RouteGroupBuilder focuser = MapCommon(app, "focuser", n => focusers[n]);
            Get(focuser, "absolute", n => focusers[n].Absolute);
            Get(focuser, "ismoving", n => focusers[n].IsMoving);
            Get(focuser, "maxincrement", n => focusers[n].MaxIncrement);
            Get(focuser, "maxstep", n => focusers[n].MaxStep);
            Get(focuser, "position", n => focusers[n].Position);
            Get(focuser, "stepsize", n => focusers[n].StepSize);
            Get(focuser, "tempcomp", n => focusers[n].TempComp);
            Get(focuser, "tempcompavailable", n => focusers[n].TempCompAvailable);
            Get(focuser, "temperature", n => focusers[n].Temperature);
            focuser.MapPut("tempcomp", (int DeviceNumber, [FromForm] bool TempComp, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => { focusers[DeviceNumber].TempComp = TempComp; }));
            focuser.MapPut("halt", (int DeviceNumber, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => focusers[DeviceNumber].Halt()));
            focuser.MapPut("move", (int DeviceNumber, [FromForm] int Position, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => focusers[DeviceNumber].Move(Position)));

            RouteGroupBuilder rotator = MapCommon(app, "rotator", n => rotators[n]);
            Get(rotator, "canreverse", n => rotators[n].CanReverse);
            Get(rotator, "ismoving", n => rotators[n].IsMoving);
            Get(rotator, "mechanicalposition", n => rotators[n].MechanicalPosition);
            Get(rotator, "position", n => rotators[n].Position);
            Get(rotator, "reverse", n => rotators[n].Reverse);
            Get(rotator, "stepsize", n => rotators[n].StepSize);
            Get(rotator, "targetposition", n => rotators[n].TargetPosition);
            rotator.MapPut("reverse", (int DeviceNumber, [FromForm] bool Reverse, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => { rotators[DeviceNumber].Reverse = Reverse; }));
            rotator.MapPut("halt", (int DeviceNumber, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => rotators[DeviceNumber].Halt()));
            rotator.MapPut("move", (int DeviceNumber, [FromForm] float Position, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => rotators[DeviceNumber].Move(Position)));
            rotator.MapPut("moveabsolute", (int DeviceNumber, [FromForm] float Position, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => rotators[DeviceNumber].MoveAbsolute(Position)));
            rotator.MapPut("movemechanical", (int DeviceNumber, [FromForm] float Position, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => rotators[DeviceNumber].MoveMechanical(Position)));
            rotator.MapPut("sync", (int DeviceNumber, [FromForm] float Position, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => rotators[DeviceNumber].Sync(Position)));
        }

        private static RouteGroupBuilder MapCommon(IEndpointRouteBuilder app, string deviceType, Func<int, IAscomDevice> device)
        {
            RouteGroupBuilder group = app.MapGroup($"/api/v1/{deviceType}/{{DeviceNumber}}").DisableAntiforgery().WithTags(deviceType);
            Get(group, "connected", n => device(n).Connected);
            Get(group, "description", n => device(n).Description);
            Get(group, "driverinfo", n => device(n).DriverInfo);
            Get(group, "driverversion", n => device(n).DriverVersion);
            Get(group, "interfaceversion", n => device(n).InterfaceVersion);
            Get(group, "name", n => device(n).Name);
            Get(group, "supportedactions", n => device(n).SupportedActions);
            group.MapPut("connected", (int DeviceNumber, [FromForm] bool Connected, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => { device(DeviceNumber).Connected = Connected; }));
            group.MapPut("action", (int DeviceNumber, [FromForm] string Action, [FromForm] string Parameters = "", [FromForm] uint ClientTransactionID = 0) => Reply(ClientTransactionID, () => device(DeviceNumber).Action(Action, Parameters)));
            group.MapPut("commandblind", (int DeviceNumber, [FromForm] string Command, [FromForm] bool Raw = false, [FromForm] uint ClientTransactionID = 0) => Run(ClientTransactionID, () => device(DeviceNumber).CommandBlind(Command, Raw)));
            group.MapPut("commandbool", (int DeviceNumber, [FromForm] string Command, [FromForm] bool Raw = false, [FromForm] uint ClientTransactionID = 0) => Reply(ClientTransactionID, () => device(DeviceNumber).CommandBool(Command, Raw)));
            group.MapPut("commandstring", (int DeviceNumber, [FromForm] string Command, [FromForm] bool Raw = false, [FromForm] uint ClientTransactionID = 0) => Reply(ClientTransactionID, () => device(DeviceNumber).CommandString(Command, Raw)));
            return group;
        }

        private static void Get(RouteGroupBuilder group, string member, Func<int, object> read)
        {
            group.MapGet(member, (int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) => Reply(ClientTransactionID, () => read(DeviceNumber)));
        }

        /// <summary>
        /// Method replies here carry Value as null, whereas an Alpaca method reply has no Value
        /// field.
        /// </summary>
        private static IResult Run(uint clientTransactionId, Action call)
        {
            return Reply(clientTransactionId, () =>
            {
                call();
                return null;
            });
        }

        private static IResult Reply(uint clientTransactionId, Func<object> call)
        {
            object value = null;
            int errorNumber = 0;
            string errorMessage = string.Empty;
            try
            {
                value = call();
            }
            catch (DriverException e)
            {
                errorNumber = e.Number;
                errorMessage = e.Message;
            }
            catch (Exception e)
            {
                errorNumber = 0x500;
                errorMessage = e.Message;
            }

            uint serverTransaction = (uint)Interlocked.Increment(ref serverTransactionId);
            return Results.Json(new { Value = value, ClientTransactionID = clientTransactionId, ServerTransactionID = serverTransaction, ErrorNumber = errorNumber, ErrorMessage = errorMessage }, replyOptions);
        }
    }
}
