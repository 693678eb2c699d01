/*
 * Declares the kinds of temporal attack and the three points in an attack's timing at which
 * something can happen.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HG;
using KinematicCharacterController;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace Diavolo
{
    public enum TemporalAttack { Ordinary, Blood, Impale }
    public enum AttackMoment
    {
        Start,
        PreContact,
        Contact,
    }
}
