/*
 * Name and message of one wish, bound from JSON or read from the database.
 */
namespace WeedingPhotoUploader.web.Models
{
    public class WishViewModel
    {
        public required string Name { get; set; }
        public required string Message { get; set; }
    }
}
