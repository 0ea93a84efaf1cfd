using Focus.DBFactory;

namespace Focus.Entity
{
    public class bs_usertmp
    {
        /// <summary>The database gives a new template its id.</summary>
        [OnlySelect]
        public string id { get; set; }

        public string ccontent { get; set; }
    }
}
