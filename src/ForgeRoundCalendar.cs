using System;
using UnityEngine;

/// <summary>벽 달력: 계약 첫날이 4월 15일, 21일째가 5월 5일.</summary>
public sealed class ForgeRoundCalendar : MonoBehaviour
{
    public Transform page;
    public TextMesh month, day;
    static readonly DateTime FirstDay = new DateTime(2025, 4, 15);

    public void Show(int round)
    {
        DateTime date = FirstDay.AddDays(Mathf.Max(0, round - 1));
        if (month) month.text = date.Month.ToString();
        if (day) day.text = date.Day.ToString();
    }
}
