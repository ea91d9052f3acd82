/*
 * Tests of the course rules in Loom.cs's Plan that the stages rest on: layout from the seed, the
 * departure rule, the single claim, jump judging and arrival timing, seats, the lift box and the
 * station bounds.
 */
using JalbeVex;
using UnityEngine;
using Xunit;

namespace JalbeVex.Tests
{
    public class PlanTests
    {
        [Fact]
        public void SameSeedGivesSameCourse()
        {
            var a = new Plan(1234); var b = new Plan(1234);
            Assert.Equal(a.Side, b.Side); Assert.Equal(a.A, b.A); Assert.Equal(a.End, b.End);
            // A falls within 76 to 88, and End is always A + 7 + Plan.Run.
            Assert.InRange(a.A, 76, 88);
            Assert.Equal(a.A + 7 + Plan.Run, a.End);
            // Point(n) equals Origin plus Marks[n − 1], so Point(6) uses Marks[5].
            Assert.Equal(Plan.Origin + a.Marks[5], a.Point(6));
        }

        [Fact]
        public void DepartureNeedsEveryLivePlayerAboardAndNobodyMissing()
        {
            // Only (2, 2, false) departs: a smaller first value, true as the third value, or zero
            // in both slots all refuse.
            Assert.True(Plan.CanDepart(2, 2, false));
            Assert.False(Plan.CanDepart(1, 2, false));
            Assert.False(Plan.CanDepart(2, 2, true));
            Assert.False(Plan.CanDepart(0, 0, false));
        }

        [Fact]
        public void ClaimPaysOnlyTheHostOnceInTheClosingStage()
        {
            bool awarded = false;
            // The ref flag carries the single payout: only true with 6 pays, and once it has paid
            // the same call returns false.
            Assert.False(Plan.Claim(false, 6, ref awarded));
            Assert.False(Plan.Claim(true, 5, ref awarded));
            Assert.True(Plan.Claim(true, 6, ref awarded));
            Assert.False(Plan.Claim(true, 6, ref awarded));
        }

        [Fact]
        public void JumpClearsOnlyNearTheTopOfItsArc()
        {
            // Cleared is true at 0.5 and false at 0.05, 1.0 and −0.2; Arc is 0 at JumpTime.
            Assert.True(Plan.Cleared(0.5f));
            Assert.False(Plan.Cleared(0.05f));
            Assert.False(Plan.Cleared(1.0f));
            Assert.False(Plan.Cleared(-0.2f));
            Assert.Equal(0f, Plan.Arc(Plan.JumpTime));
        }

        [Fact]
        public void ArrivalAndProgressAreInverseAndRemoteRidersWaitLonger()
        {
            // Arrival(94, 1) is 13.4 s to two places, and Progress maps it back to 94.
            float t = Plan.Arrival(94, 1);
            Assert.Equal(13.4f, t, 2);
            Assert.Equal(94f, Plan.Progress(t, 1), 3);
            // 0.1 s after arrival, Pending is still true when its last value is true, and false
            // when it is false.
            Assert.True(Plan.Pending(t + 0.1f, 94, 1, true));
            Assert.False(Plan.Pending(t + 0.1f, 94, 1, false));
        }

        [Fact]
        public void SeatsFormACentredGrid()
        {
            // One seat sits at the origin; seat 4 of 5 sits at x 0.62, z 0.615.
            Assert.Equal(Vector3.zero, Plan.Seat(0, 1));
            var last = Plan.Seat(4, 5);
            Assert.Equal(0.62f, last.x, 3); Assert.Equal(0.615f, last.z, 3);
            Assert.True(Plan.Inside(new Vector3(2.4f, 0f, -2.4f)));
            Assert.False(Plan.Inside(new Vector3(0f, -0.5f, 0f)));
        }

        [Fact]
        public void StationBoundsFollowTheDeck()
        {
            var plan = new Plan(7);
            // With 0 as the second value: z 10 is inside, while x 30 and z = A + 4 are outside.
            // With 1, End + 10 is inside at height 14 but outside at height 0.
            Assert.False(plan.Outside(new Vector3(0, 0, 10), 0));
            Assert.True(plan.Outside(new Vector3(30, 0, 10), 0));
            Assert.True(plan.Outside(new Vector3(0, 0, plan.A + 4), 0));
            Assert.False(plan.Outside(new Vector3(0, 14, plan.End + 10), 1));
            Assert.True(plan.Outside(new Vector3(0, 0, plan.End + 10), 1));
        }

        [Fact]
        public void ForksAndHighRoutePicks()
        {
            // Branch gives −1 at 20, 0 at 50 and 2 at 300. With 1 as the second value, PickHigh is
            // true at 120 and false at 134.
            Assert.Equal(-1, Plan.Branch(20));
            Assert.Equal(0, Plan.Branch(50));
            Assert.Equal(2, Plan.Branch(300));
            Assert.True(Plan.PickHigh(120, 1));
            Assert.False(Plan.PickHigh(134, 1));
        }
    }
}
