/*
 * Gives each controller input its own bit, so a binding can be one button or a chord of two. Chord
 * members OR two flags together, and the last member covers all sixteen low bits.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    public enum ControllerBinding
    {
        /// <summary>
        /// Off is zero, so it sets no button bit at all.
        /// </summary>
        Off = 0x0000,
        DPad_Up = 0x0001,
        DPad_Down = 0x0002,
        DPad_Left = 0x0004,
        DPad_Right = 0x0008,
        L3 = 0x0040,
        R3 = 0x0080,
        LB = 0x0100,
        RB = 0x0200,
        LT = 0x0400,
        RT = 0x0800,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000,
        /// <summary>
        /// Each chord sets both bits: R3_DPad_Up is 0x0080 | 0x0001, which is 0x0081.
        /// </summary>
        R3_DPad_Up = R3 | DPad_Up,
        R3_DPad_Down = R3 | DPad_Down,
        R3_DPad_Left = R3 | DPad_Left,
        R3_DPad_Right = R3 | DPad_Right,
        R3_A = R3 | A,
        R3_B = R3 | B,
        R3_X = R3 | X,
        R3_Y = R3 | Y,
        R3_LB = R3 | LB,
        R3_RB = R3 | RB,
        R3_LT = R3 | LT,
        R3_RT = R3 | RT,
        L3_DPad_Up = L3 | DPad_Up,
        L3_DPad_Down = L3 | DPad_Down,
        L3_DPad_Left = L3 | DPad_Left,
        L3_DPad_Right = L3 | DPad_Right,
        L3_R3 = L3 | R3,
        Custom_config_mask = 0xffff,
    }
}
