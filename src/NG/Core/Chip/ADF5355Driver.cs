/*
 * Drives a frequency synthesizer through caller-supplied register write and optional read
 * callbacks, keeping a cached 32-bit word for each register index from 0 to 12. Register objects
 * hold those cached words and push them out through the driver's SetRegister. Field objects are
 * masked bit ranges that edit a register's cached word without writing it. The constructor picks a
 * comparison frequency of at most 25 MHz from the reference and fills every field with defaults,
 * and Initialize then sends all registers. SetFrequency re-reads the frequency registers when a
 * reader exists, computes the divider, integer and fractional words, and writes them in a fixed
 * sequence.
 */
using Keysight.ObtPhysics.NG.Core.DspLib;
using System;
using System.Threading;

namespace Keysight.ObtPhysics.NG.Core.Chip
{
    public class ADF5355Driver
    {
        /// <summary>
        /// The register index travels in reg, separate from the value word, whose fields start at
        /// bit 0. isLazyWrite is passed unchanged to the callback, which decides what it means.
        /// </summary>
        public delegate void SetRegisteDelegate(uint reg, uint val, bool isLazyWrite);
        public delegate uint GetRegisteDelegate(uint reg);
        private SetRegisteDelegate m_setRegister;
        private GetRegisteDelegate m_getRegister;
        /// <summary>
        /// Comparison frequency chosen in the constructor; it is the divisor for every N
        /// computation in SetFrequency.
        /// </summary>
        private double m_fpfdHz;

        /// <summary>
        /// Cached register words, one per index from 0 to 12. Fields edit these words, and only
        /// Write or LazyWrite sends them out.
        /// </summary>
        Register reg_0, reg_1, reg_2, reg_3, reg_4, reg_5, reg_6;
        Register reg_7, reg_8, reg_9, reg_10, reg_11, reg_12;

        Field autocal;
        Field prescaler, _int;
        Field frac1, frac2, mod2, sdLoadReset, phaseResync, phaseAdjust, phase;
        Field muxout, referenceDoubler, rdiv2, rCounter, doubleBuf, currentSetting, refMode, muxLogic, pdPolarity, pd, cpThreeState, counterReset;
        Field gatedBleed, negativeBleed, feedbackSelect, rfDividerSelect, chargePumpBleedCurrent, mtld, rfOutB, rfOutA, rfOutputPower;
        Field leSync, ldCycleCount, lolMode, fracNLdPrecision, ldMode;
        Field vcoBandDivision, timeout, automaticLevelTimeout, synthesizerLockTimeout;
        Field adcClockDivider, adcConversion, adcEnable;
        Field resyncClock;
        /// <summary>
        /// With no reader, every Refresh keeps the cached word, so the cache alone decides what
        /// gets written.
        /// </summary>
        public ADF5355Driver(SetRegisteDelegate setRegister, double refFreqHz) : this(setRegister, null, refFreqHz)
        {

        }
        public ADF5355Driver(SetRegisteDelegate setRegister, GetRegisteDelegate getRegister, double refFreqHz)
        {
            m_setRegister = setRegister;
            m_getRegister = getRegister;
            UInt32 divider = 0;

            double fpfdHz;
            // Divides the reference by the smallest even number that brings it to 25 MHz or below.
            // Example: 100 MHz tries 2 (50 MHz) and then 4, giving 25 MHz. A zero, negative or NaN
            // reference stops at divider 2.
            do
            {
                divider += 2;
                fpfdHz = (refFreqHz / divider);
            }
            while (fpfdHz > 25e6);
            m_fpfdHz = fpfdHz;

            // Bits outside every declared field keep these starting words, because fields only
            // replace their own masked bits.
            reg_0 = new Register(this, 0, 0x00000000);
            reg_1 = new Register(this, 1, 0x00000000);
            reg_2 = new Register(this, 2, 0x00000000);
            reg_3 = new Register(this, 3, 0x00000000);
            reg_4 = new Register(this, 4, 0x00000000);
            reg_5 = new Register(this, 5, 0x00080002);
            reg_6 = new Register(this, 6, 0x01400000);
            reg_7 = new Register(this, 7, 0x01000000);
            reg_8 = new Register(this, 8, 0x0102D042);
            reg_9 = new Register(this, 9, 0x00000000);
            reg_10 = new Register(this, 10, 0x000C0000);
            reg_11 = new Register(this, 11, 0x00061300);
            reg_12 = new Register(this, 12, 0x00000041);

            autocal = new Field(reg_0, 17, 1);
            prescaler = new Field(reg_0, 16, 1);
            _int = new Field(reg_0, 0, 16);

            frac1 = new Field(reg_1, 0, 24);

            frac2 = new Field(reg_2, 14, 14);
            mod2 = new Field(reg_2, 0, 14);

            sdLoadReset = new Field(reg_3, 26, 1);
            phaseResync = new Field(reg_3, 25, 1);
            phaseAdjust = new Field(reg_3, 24, 1);
            phase = new Field(reg_3, 0, 24);

            muxout = new Field(reg_4, 23, 3);
            referenceDoubler = new Field(reg_4, 22, 1);
            rdiv2 = new Field(reg_4, 21, 1);
            rCounter = new Field(reg_4, 11, 10);
            doubleBuf = new Field(reg_4, 10, 1);
            currentSetting = new Field(reg_4, 6, 4);
            refMode = new Field(reg_4, 5, 1);
            muxLogic = new Field(reg_4, 4, 1);
            pdPolarity = new Field(reg_4, 3, 1);
            pd = new Field(reg_4, 2, 1);
            cpThreeState = new Field(reg_4, 1, 1);
            counterReset = new Field(reg_4, 0, 1);

            gatedBleed = new Field(reg_6, 26, 1);
            negativeBleed = new Field(reg_6, 25, 1);
            feedbackSelect = new Field(reg_6, 20, 1);
            rfDividerSelect = new Field(reg_6, 17, 3);
            chargePumpBleedCurrent = new Field(reg_6, 9, 8);
            mtld = new Field(reg_6, 7, 1);
            rfOutB = new Field(reg_6, 6, 1);
            rfOutA = new Field(reg_6, 2, 1);
            rfOutputPower = new Field(reg_6, 0, 2);

            leSync = new Field(reg_7, 21, 1);
            ldCycleCount = new Field(reg_7, 4, 2);
            lolMode = new Field(reg_7, 3, 1);
            fracNLdPrecision = new Field(reg_7, 1, 2);
            ldMode = new Field(reg_7, 0, 1);

            vcoBandDivision = new Field(reg_9, 20, 8);
            timeout = new Field(reg_9, 10, 10);
            automaticLevelTimeout = new Field(reg_9, 5, 5);
            synthesizerLockTimeout = new Field(reg_9, 0, 5);

            adcClockDivider = new Field(reg_10, 2, 8);
            adcConversion = new Field(reg_10, 1, 1);
            adcEnable = new Field(reg_10, 0, 1);

            resyncClock = new Field(reg_12, 12, 16);

            // These assignments only change the cached words; nothing reaches the device until
            // Initialize.
            autocal.Val = 1;
            prescaler.Val = 0;
            _int.Val = 208;
            frac1.Val = 0;
            frac2.Val = 0;
            mod2.Val = 1;
            sdLoadReset.Val = 0;
            phaseResync.Val = 0;
            phaseAdjust.Val = 0;
            phase.Val = 0;
            muxout.Val = 6;
            referenceDoubler.Val = 0;
            rdiv2.Val = 1;
            // The chosen divider is always even, so half of it is exact. With a 100 MHz reference
            // this field gets 2, while rdiv2 is set to 1.
            rCounter.Val = divider /2;
            doubleBuf.Val = 0;
            currentSetting.Val = 2;
            refMode.Val = 0;
            muxLogic.Val = 1;
            pdPolarity.Val = 1;
            pd.Val = 0;
            cpThreeState.Val = 0;
            counterReset.Val = 0;
            gatedBleed.Val = 1;
            negativeBleed.Val = 1;
            feedbackSelect.Val = 1;
            rfDividerSelect.Val = 1;
            chargePumpBleedCurrent.Val = 0;
            mtld.Val = 0;
            rfOutB.Val = 1;
            rfOutA.Val = 1;
            rfOutputPower.Val = 2;
            leSync.Val = 1;
            ldCycleCount.Val = 0;
            lolMode.Val = 0;
            fracNLdPrecision.Val = 2;
            ldMode.Val = 1;
            // Example at 25 MHz: ceil(10.42) gives 11.
            vcoBandDivision.Val = (uint)Math.Ceiling(m_fpfdHz / 2.4e6);
            automaticLevelTimeout.Val = 30;
            synthesizerLockTimeout.Val = 12;
            // Example at 25 MHz: 1250 / 30 rounds up to 42.
            timeout.Val = (uint)Math.Ceiling(m_fpfdHz * 50e-6 / 30);


            // Example at 25 MHz: (250 - 2) / 4 is exactly 62.
            adcClockDivider.Val = (uint)Math.Ceiling((m_fpfdHz / 100e3 - 2) / 4);
            adcConversion.Val = 1;
            adcEnable.Val = 1;

            resyncClock.Val = 1;
        }
        /// <summary>
        /// Does nothing when no writer was given.
        /// </summary>
        public void SetRegister(UInt32 reg, UInt32 val, bool isLazyWrite)
        {
            if (m_setRegister != null)
                m_setRegister(reg, val, isLazyWrite);
        }

        /// <summary>
        /// Returns false with val set to 0 when no reader was given; Register.Refresh then keeps
        /// its cached value.
        /// </summary>
        public bool GetRegister(UInt32 reg, out UInt32 val)
        {
            if (m_getRegister != null)
            {
                val = m_getRegister(reg);
                return true;
            }
            else
            {
                val = 0;
                return false;
            }
        }
        /// <summary>
        /// Sends every cached word as a non-lazy write in descending index order. Register 0, which
        /// holds the integer and autocal bits, goes out last, after all the others are in place.
        /// </summary>
        public void Initialize()
        {
            reg_12.Write();
            reg_11.Write();
            reg_10.Write();
            reg_9.Write();
            reg_8.Write();
            reg_7.Write();
            reg_6.Write();
            reg_5.Write();
            reg_4.Write();
            reg_3.Write();
            reg_2.Write();
            reg_1.Write();
            reg_0.Write();
        }
        public void SetFrequency(double freqHz)
        {
            // First reads registers 0, 1, 2, 4 and 6 back from the reader, so the field edits
            // below start from the device's current words rather than the cache.
            refreshRegisters(true);
            // Matches exact zero only. It sets pd in register 4 and writes that register alone,
            // leaving the frequency words unchanged.
            if (freqHz == 0)
            {
                pd.LazyWrite(1);
                return;
            }

            double freqMHz = freqHz / 1e6;
            double vcoTargetFreqHz;
            // Above 6800 MHz the VCO target is half the output, the divider field is 1 and both
            // output fields are cleared. Example: 7000 MHz gives a 3500 MHz target.
            if (freqMHz > 6800)
            {
                rfDividerSelect.Val = 1;
                vcoTargetFreqHz = freqHz / 2;
                rfOutA.Val = 0;
                rfOutB.Val = 0;
            }
            else
            {
                // ratio is how many times the VCO runs above the output frequency, the power of two
                // that the divider gets. Example: 1000 MHz gives ratio 4, exp 2, and a 4000 MHz VCO;
                // 700 MHz gives ratio 8, exp 3, and a 5600 MHz VCO.
                UInt32 exp = (UInt32)Math.Ceiling(Math.Log2(Math.Ceiling(3400.0 / freqMHz)));
                double ratio = 1U << (int)exp;
                rfDividerSelect.Val = exp;
                vcoTargetFreqHz = freqHz * ratio;
                rfOutA.Val = 1;
                rfOutB.Val = 1;
            }
            // Splits N = VCO / fpfd into a 16-bit integer, a 24-bit FRAC1 and a FRAC2 remainder,
            // each by truncation. Example: 1001 MHz gives a 4004 MHz VCO and N = 160.16 at 25 MHz.
            // That yields INT 160, FRAC1 2684354 from 2684354.56, and FRAC2 of about 0.56 × 250 =
            // 140.
            double n = vcoTargetFreqHz / m_fpfdHz;
            _int.Val = (UInt32)n;
            // n now holds the fraction scaled by 2^24, and its leftover part below one unit is
            // what FRAC2 uses.
            n = (n - _int.Val) * (1UL << 24);
            frac1.Val = (UInt32)n;
            // The FRAC2 scale, MOD2, is fpfd / gcd(fpfd, 100 kHz). Example: at 25 MHz the gcd is
            // 100000, so the scale is 250.
            UInt32 frac2Modulus = (UInt32)(m_fpfdHz / Dsp.Gcd((Int64)m_fpfdHz, 100000L));
            mod2.Val = frac2Modulus;
            // mod2 and frac2 share register 2, so the single frac2 write below carries both.
            frac2.Val = (UInt32)((n - frac1.Val) * frac2Modulus);

            // Changes only the cache; the next line sends register 4 with pd cleared and
            // counterReset set together.
            pd.Val = 0;
            counterReset.LazyWrite(1);

            frac2.LazyWrite();
            frac1.LazyWrite();

            // Register 0 is written twice: first with autocal cleared, then with it set after the
            // counter reset is released and a 1 ms pause. Both writes carry the new integer value.
            autocal.LazyWrite(0);
            counterReset.LazyWrite(0);
            Thread.Sleep(1);
            autocal.LazyWrite(1);

            // Register 6 is sent last, carrying the divider and output enable fields set above.
            rfDividerSelect.LazyWrite();


        }
        /// <summary>
        /// With freqOnly true, only registers 0, 1, 2, 4 and 6 are read back; otherwise all
        /// thirteen are. Each Refresh does nothing when no reader exists.
        /// </summary>
        private void refreshRegisters(bool freqOnly)
        {
            if (freqOnly)
            {
                reg_0.Refresh();
                reg_1.Refresh();
                reg_2.Refresh();

                reg_4.Refresh();

                reg_6.Refresh();

            }
            else
            {
                reg_0.Refresh();
                reg_1.Refresh();
                reg_2.Refresh();
                reg_3.Refresh();
                reg_4.Refresh();
                reg_5.Refresh();
                reg_6.Refresh();
                reg_7.Refresh();
                reg_8.Refresh();
                reg_9.Refresh();
                reg_10.Refresh();
                reg_11.Refresh();
                reg_12.Refresh();
            }
        }
        /// <summary>
        /// Cached word for one register index. Write sends it with isLazyWrite false, and LazyWrite
        /// sends it with true.
        /// </summary>
        class Register
        {
            ADF5355Driver m_drv;
            UInt32 m_reg;
            public Register(ADF5355Driver drv, UInt32 reg, UInt32 initVal)
            {
                m_drv = drv;
                m_reg = reg;
                Val = initVal;
            }
            public void Write()
            {
                m_drv.SetRegister(m_reg, Val, false);
            }
            public void LazyWrite()
            {
                m_drv.SetRegister(m_reg, Val, true);
            }
            public void Refresh()
            {
                UInt32 val;
                if (m_drv.GetRegister(m_reg, out val))
                    Val = val;
            }
            public UInt32 Val { get; set; }
        }
        /// <summary>
        /// A bit range inside one register's cached word. Setting Val never writes, and each Write
        /// or LazyWrite sends the whole register, including neighbouring fields.
        /// </summary>
        class Field
        {
            Register m_reg;
            UInt32 m_mask;
            Int32 m_shift;
            public Field(Register reg, int start, int width)
            {
                m_reg = reg;
                m_shift = start;
                // Example: start 11 and width 10 give mask 0x001FF800.
                m_mask = (UInt32)(((1 << width) - 1) << m_shift);
            }
            public void Write()
            {
                m_reg.Write();
            }

            public void Write(UInt32 val)
            {
                Val = val;
                m_reg.Write();
            }

            public void LazyWrite()
            {
                m_reg.LazyWrite();
            }

            public void LazyWrite(UInt32 val)
            {
                Val = val;
                m_reg.LazyWrite();
            }
            public UInt32 Val
            {
                get
                {
                    return (m_reg.Val & m_mask) >> m_shift;
                }
                set
                {
                    // Any bits of value beyond the field's width are dropped by the mask. Example:
                    // setting rCounter to 2 puts 0x1000 into the word and leaves every other bit
                    // as it was.
                    m_reg.Val = (m_reg.Val & (~m_mask)) | ((value << m_shift) & m_mask);
                }
            }
        }
    }
}
