namespace Eltedor.Training
{
    // The medal a run earns and the score a fair run of its length would make.
    public static class RunGrade
    {
        public static RunMedal For(TrainingTotals t)
        {
            if (t.Beats <= 0) return RunMedal.D;
            float a = t.Accuracy01;
            if (a >= 0.95f && t.Misses == 0 && t.Wrongs == 0) return RunMedal.S;
            if (a >= 0.85f) return RunMedal.A;
            if (a >= 0.70f) return RunMedal.B;
            if (a >= 0.50f) return RunMedal.C;
            return RunMedal.D;
        }

        // Par: every beat a good hit, with no streak bonus.
        public static int Par(int beats, ScoringRules rules) => beats > 0 ? beats * rules.goodPoints : 0;

        public static string Label(RunMedal medal) => medal.ToString();
    }
}
