/*
 * Checks that a reflected hardware chip object matches the expected family and register layout
 * before it may be used, and throws IOException on any mismatch. Fintek layouts also need every
 * default-restore flag clear; the other family checks its primary, secondary and tertiary control
 * tables.
 */
using System;
using System.IO;
using System.Linq;

internal static class DesktopFanSupport {
    /// <summary>
    /// Compares a reflected byte array field with the expected bytes; an empty expectation requires
    /// an empty array.
    /// </summary>
    private static void Bytes(object chip,string field,byte[] expected){ if(!Enumerable.SequenceEqual(IteFanSupport.Array(chip,field).Cast<byte>(),expected))throw new IOException("Layout de registradores não qualificado."); }
    public static DesktopFanLayout Validate(object chip,string family,int index){
        var layout=new DesktopFanLayout(family,index); string type="LibreHardwareMonitor.Hardware.Motherboard.Lpc."+(layout.Fintek?"F718XX":"W836XX");
        // The chip's runtime type, its Chip value and its control count (4 for F71882, 3
        // otherwise) must all agree with the family.
        if(chip==null||chip.GetType().FullName!=type||Convert.ToString(IteFanSupport.Value(chip,"Chip"))!=family||IteFanSupport.Array(chip,"Controls").Length!=(family=="F71882"?4:3))throw new IOException("Controlador divergente.");
        if(layout.Fintek){
            Bytes(chip,"FAN_PWM_REG",new byte[]{0xA3,0xB3,0xC3,0xD3});
            Bytes(chip,"FAN_TACHOMETER_REG",new byte[]{0xA0,0xB0,0xC0,0xD0});
            var required=IteFanSupport.Array(chip,"_restoreDefaultFanPwmControlRequired");
            // Any flag already set is taken as the chip being in use, and validation fails.
            if(required.Length!=4||required.Cast<bool>().Any(v=>v))throw new IOException("Controle Fintek já em uso.");
        } else {
            Bytes(chip,"_fanPwmRegister",new byte[]{0x01,0x03,0x11});
            Bytes(chip,"_fanPrimaryControlModeRegister",new byte[]{0x04,0x04,0x12});
            Bytes(chip,"_fanPrimaryControlValue",new byte[]{0xF3,0xCF,0xF9});
            bool advanced=family=="W83667HG"||family=="W83667HGB";
            // Only the two advanced families have secondary and tertiary tables; the others must
            // have none.
            Bytes(chip,"_fanSecondaryControlModeRegister",advanced?new byte[]{0x7C,0x7C,0x7C}:new byte[0]);
            Bytes(chip,"_fanSecondaryControlValue",advanced?new byte[]{0xEF,0xDF,0xBF}:new byte[0]);
            Bytes(chip,"_fanTertiaryControlModeRegister",advanced?new byte[]{0x62,0x7C,0x62}:new byte[0]);
            Bytes(chip,"_fanTertiaryControlValue",advanced?new byte[]{0xEF,0xDF,0xDF}:new byte[0]);
        }
        // Looks up the ReadByte and WriteByte methods on the chip type before the layout is
        // returned.
        IteFanSupport.Method(chip.GetType(),"ReadByte");
        IteFanSupport.Method(chip.GetType(),"WriteByte");
        return layout;
    }
}
