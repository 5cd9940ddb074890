/*
 * Tracks progress as a value against a maximum and reports it as a whole percentage. A flag lets a
 * task with a zero maximum still report 100 percent once it is told it is complete.
 */
namespace Hosting
{
    public class cProgress
    {
        private long m_nValue;
        private long m_nMaximum;
        public bool m_bIs100PercentButNoValue;


        public cProgress()
        {
            this.Reset();
        }

        public void Reset()
        {
            this.m_nValue = 0;
            this.m_nMaximum = 0;
            this.m_bIs100PercentButNoValue = false;
        }

        public long Value
        {
            get { return this.m_nValue; }
        }

        public long Maximum
        {
            get { return this.m_nMaximum; }
            set
            {
                this.m_nMaximum = value;
                this.m_nValue = 0;
                this.m_bIs100PercentButNoValue = false;
            }
        }

        /// <summary>
        /// Integer division truncates: a value of 999 against a maximum of 1000 gives 99, and 100
        /// appears only when the value reaches the maximum or the flag is set.
        /// </summary>
        public int Percent()
        {
            if (this.m_bIs100PercentButNoValue)
            {
                return 100;
            }
            else if (0 == this.m_nMaximum)
            {
                return 0;
            }

            return (int)((this.m_nValue * 100) / this.m_nMaximum);
        }

        /// <summary>
        /// Clamps values above Maximum; no lower bound is applied.
        /// </summary>
        public void Update(long nProgress)
        {
            // Check value
            if (nProgress > this.m_nMaximum)
            {
                nProgress = this.m_nMaximum;
            }

            this.m_nValue = nProgress;
        }

        /// <summary>
        /// With Maximum 2000 and 37 percent, this stores 740. A call with 100 while Maximum is zero
        /// or less sets the flag instead of the value.
        /// </summary>
        public void UpdatePercent(int nPercent)
        {
            if (100 == nPercent && 0 >= this.m_nMaximum)
            {
                this.m_bIs100PercentButNoValue = true;
                return;
            }

            this.m_nValue = this.m_nMaximum * nPercent / 100;
        }

        public void UpdateAccumulated(long nProgress)
        {
            this.Update(this.m_nValue + nProgress);
        }
    }
}
