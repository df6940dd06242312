/*
 * Immutable records carry the parameters for connecting, pairing, PIN submission, pointer input
 * and key input. Each record's constructor copies its arguments into init-only properties, and its
 * Deconstruct returns those same values in the same order. FfiConnectParams can optionally hold a
 * ViewerOverlay. None of the records validate or normalize their values, so any checks must happen
 * before construction or where the values are consumed.
 */
using System;

namespace BelvaDor.Models
{
    /// <summary>
    /// Record equality compares Peers by array reference, not by content, so two overlays with
    /// equal peer lists in separate arrays are unequal.
    /// </summary>
    public sealed record ViewerOverlay
    {
        public ViewerOverlay(String NetworkName, String Credential, String Ipv4, String[] Peers)
        {
            this.NetworkName = NetworkName;
            this.Credential = Credential;
            this.Ipv4 = Ipv4;
            this.Peers = Peers;
        }

        public String NetworkName { get; init; }
        public String Credential { get; init; }
        public String Ipv4 { get; init; }
        /// <summary>
        /// The array is stored exactly as passed, and a with-expression or Deconstruct hands out
        /// that same array, so changing its elements is visible through every copy.
        /// </summary>
        public String[] Peers { get; init; }

        public void Deconstruct(out String NetworkName, out String Credential, out String Ipv4, out String[] Peers)
        {
            NetworkName = this.NetworkName;
            Credential = this.Credential;
            Ipv4 = this.Ipv4;
            Peers = this.Peers;
        }
    }

    public sealed record FfiConnectParams
    {
        /// <summary>
        /// Overlay and LocalRpcPort default to null when omitted, and the remaining nullable
        /// properties can only be set through an object initializer.
        /// </summary>
        public FfiConnectParams(String Addr, String HostPublicKey, String ViewerSeed, String ViewerDeviceId, String ViewerDisplayName, ulong Hwnd, ViewerOverlay? Overlay = default, ushort? LocalRpcPort = default)
        {
            this.Addr = Addr;
            this.HostPublicKey = HostPublicKey;
            this.ViewerSeed = ViewerSeed;
            this.ViewerDeviceId = ViewerDeviceId;
            this.ViewerDisplayName = ViewerDisplayName;
            this.Hwnd = Hwnd;
            this.Overlay = Overlay;
            this.LocalRpcPort = LocalRpcPort;
        }

        public String Addr { get; init; }
        public String HostPublicKey { get; init; }
        public String ViewerSeed { get; init; }
        public String ViewerDeviceId { get; init; }
        public String ViewerDisplayName { get; init; }
        public ulong Hwnd { get; init; }
        public ViewerOverlay? Overlay { get; init; }
        public ushort? LocalRpcPort { get; init; }
        /// <summary>
        /// ClientSessionId, PairingId and PairingKey are absent from the constructor and
        /// Deconstruct, so they stay null unless set as in new FfiConnectParams(...) { PairingId =
        /// id }. They still take part in record equality and are carried over by with-expressions.
        /// </summary>
        public String? ClientSessionId { get; init; }
        public String? PairingId { get; init; }
        public String? PairingKey { get; init; }

        /// <summary>
        /// Only the eight constructor values come out here, so a deconstructed copy loses the three
        /// initializer-only properties.
        /// </summary>
        public void Deconstruct(out String Addr, out String HostPublicKey, out String ViewerSeed, out String ViewerDeviceId, out String ViewerDisplayName, out ulong Hwnd, out ViewerOverlay? Overlay, out ushort? LocalRpcPort)
        {
            Addr = this.Addr;
            HostPublicKey = this.HostPublicKey;
            ViewerSeed = this.ViewerSeed;
            ViewerDeviceId = this.ViewerDeviceId;
            ViewerDisplayName = this.ViewerDisplayName;
            Hwnd = this.Hwnd;
            Overlay = this.Overlay;
            LocalRpcPort = this.LocalRpcPort;
        }
    }

    /// <summary>
    /// Holds an Id and Key tied to one ViewerDeviceId, and equality compares all three strings by
    /// value.
    /// </summary>
    public sealed record HostPairing
    {
        public HostPairing(String ViewerDeviceId, String Id, String Key)
        {
            this.ViewerDeviceId = ViewerDeviceId;
            this.Id = Id;
            this.Key = Key;
        }

        public String ViewerDeviceId { get; init; }
        public String Id { get; init; }
        public String Key { get; init; }

        public void Deconstruct(out String ViewerDeviceId, out String Id, out String Key)
        {
            ViewerDeviceId = this.ViewerDeviceId;
            Id = this.Id;
            Key = this.Key;
        }
    }

    public sealed record FfiSubmitPinParams
    {
        /// <summary>
        /// Pin, Remember and Label are stored unchecked, so an empty or non-numeric Pin is accepted
        /// here.
        /// </summary>
        public FfiSubmitPinParams(String Pin, bool Remember, String Label)
        {
            this.Pin = Pin;
            this.Remember = Remember;
            this.Label = Label;
        }

        public String Pin { get; init; }
        public bool Remember { get; init; }
        public String Label { get; init; }

        public void Deconstruct(out String Pin, out bool Remember, out String Label)
        {
            Pin = this.Pin;
            Remember = this.Remember;
            Label = this.Label;
        }
    }

    public sealed record FfiPointerParams
    {
        /// <summary>
        /// X and Y are unsigned, so they cannot hold negative coordinates, while Button, WheelX and
        /// WheelY are signed and can.
        /// </summary>
        public FfiPointerParams(uint DisplayId, uint X, uint Y, int Button, bool Pressed, int WheelX, int WheelY)
        {
            this.DisplayId = DisplayId;
            this.X = X;
            this.Y = Y;
            this.Button = Button;
            this.Pressed = Pressed;
            this.WheelX = WheelX;
            this.WheelY = WheelY;
        }

        public uint DisplayId { get; init; }
        public uint X { get; init; }
        public uint Y { get; init; }
        public int Button { get; init; }
        public bool Pressed { get; init; }
        public int WheelX { get; init; }
        public int WheelY { get; init; }

        public void Deconstruct(out uint DisplayId, out uint X, out uint Y, out int Button, out bool Pressed, out int WheelX, out int WheelY)
        {
            DisplayId = this.DisplayId;
            X = this.X;
            Y = this.Y;
            Button = this.Button;
            Pressed = this.Pressed;
            WheelX = this.WheelX;
            WheelY = this.WheelY;
        }
    }

    public sealed record FfiKeyParams
    {
        /// <summary>
        /// Text is optional, so callers that send only a scancode and press state can leave it out.
        /// </summary>
        public FfiKeyParams(uint Scancode, bool Extended, bool Pressed, String Text = "")
        {
            this.Scancode = Scancode;
            this.Extended = Extended;
            this.Pressed = Pressed;
            this.Text = Text;
        }

        public uint Scancode { get; init; }
        public bool Extended { get; init; }
        public bool Pressed { get; init; }
        public String Text { get; init; }

        public void Deconstruct(out uint Scancode, out bool Extended, out bool Pressed, out String Text)
        {
            Scancode = this.Scancode;
            Extended = this.Extended;
            Pressed = this.Pressed;
            Text = this.Text;
        }
    }
}
