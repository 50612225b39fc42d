/// <summary>
/// A running balance kept as four separate totals that Gain, Purchase, Use and Pay add to. The
/// balance itself is never stored; Current recomputes it each time Enough or CurrentForPlusMinus
/// asks.
/// </summary>
public class StoredCurrencyData : StoredData {
    public double Gained;
    public double Purchased;
    public double Used;
    public double Paid;

    // 増えていく数値
    public double Current() {
        // Used is the only total subtracted; Paid adds like Gained and Purchased. So Gained 100,
        // Purchased 50, Used 30 and Paid 10 give 130.
        return this.Gained + this.Purchased - this.Used + this.Paid;
    }
    public void Gain(double value) {
        this.Gained += value;
    }
    public void Purchase(double value) {
        this.Purchased += value;
    }
    public void Use(double value) {
        this.Used += value;
    }
    public void Pay(double value) {
        this.Paid += value;
    }
    public bool Enough(double value) {
        return this.Current() >= value;
    }
    /// <summary>
    /// Previews the balance after a change without applying it. With Current 130, value -40 returns
    /// 90 inside the F00 colour tag, +40 returns 170 inside the 0FF tag, and 0 returns the plain
    /// current balance.
    /// </summary>
    public string CurrentForPlusMinus(double value, string format = "") {
        if(value > 0) {
            return string.Format("<color=#0FF>{0}</color>", (this.Current() + value).ToString(format));
        } else if(value < 0) {
            return string.Format("<color=#F00>{0}</color>", (this.Current() + value).ToString(format));
        } else {
            return this.Current().ToString(format);
        }
    }
}
