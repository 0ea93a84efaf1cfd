namespace Focus.Entity
{
    public class bs_usertmp
    {
        public string id { get; set; }

        public string ccontent { get; set; }
    }
}
