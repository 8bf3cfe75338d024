/*
 * Notification sounds, each with a wav path and a SoundDuration: short kinds use Incoming.wav with
 * 500, long kinds IncomingLong.wav with 5000.
 */
using DesktopClient.Classes;

namespace DesktopClient.Model
{
    public enum Sounds
    {
        [EnumDescription(@"\Sounds\Incoming.wav")]
        [SoundDuration(500)]
        IncomingMessage,

        [SoundDuration(5000)]
        [EnumDescription(@"\Sounds\IncomingLong.wav")]
        IncomingMessageLong,

        [EnumDescription(@"\Sounds\Incoming.wav")]
        [SoundDuration(500)]
        NewVisitor,

		[EnumDescription(@"\Sounds\IncomingLong.wav")]
		[SoundDuration(5000)]
		NewVisitorLong
	}
}
