/*
 * Adds hair that hides under certain hats, and swaps the normal and sliced body objects with the
 * sliced state. On unslicing it reapplies the hat when that hat should hide hair. Spill decals
 * print at a deeper offset.
 */
using UnityEngine;

public class CharacterSlurpo : CharacterMoka
{
    public GameObject[] hair;
    public override bool IsSliced
    {
        get { return base.IsSliced; }
        set
        {
            base.IsSliced = value;
            for (int i = 0; i < bodyNormal.Length; ++i)
                this.bodyNormal[i].SetActive(!value);
            for (int i = 0; i < bodySliced.Length; ++i)
                this.bodySliced[i].SetActive(value);

            // Unslicing with a hair-hiding hat calls ShowCurrentHat, which hides the hair again
            // after the body objects are switched back.
            if (value == false && ShouldCurrentHatHideHair())
            {
                ShowCurrentHat();
            }
        }
    }

    public override void AddHat(HatType targetHatType)
    {
        base.AddHat(targetHatType);
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(!ShouldCurrentHatHideHair());
        }
    }

    public override void RemoveCurrentHat()
    {
        base.RemoveCurrentHat();
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(true);
        }
    }

    public override void ShowCurrentHat()
    {
        base.ShowCurrentHat();
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(!ShouldCurrentHatHideHair());
        }
    }

    private bool ShouldCurrentHatHideHair()
    {
        if (_currentHat == null || hair == null)
            return false;

        if (_currentHat.hatType == HatType.Crown || _currentHat.hatType == HatType.None)
            return false;

        // Fork, Antlers and CatEars hide hair whatever their attachment; other hats need a
        // hat-joint attachment with hideHair set.
        if (_currentHat.hatType == HatType.Fork || _currentHat.hatType == HatType.Antlers || _currentHat.hatType == HatType.CatEars)
        {
            return true;
        }

        if (_currentHat.hatAttachment == Hat.HatAttachment.HatJoint && _currentHat.hideHair)
        {
            return true;
        }

        return false;
    }

    protected override void PrintSpillDecals()
    {
        // Sets the decal depth to -0.24 before every print.
        decalOffset = -0.24f;
        base.PrintSpillDecals();
    }
}
