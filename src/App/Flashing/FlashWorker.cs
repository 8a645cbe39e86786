/*
 * Flashes firmware to a device in the background over a communication channel, using a protocol
 * object to build packets and parse replies. Program starts Write on a worker task and closes the
 * channel when that task ends, whatever its outcome. Write opens the channel, then runs the
 * prepare, data and start steps in that order, stopping at the first failure, and reports the
 * outcome once through the completed event. Every step goes through Exchange, which sends a
 * packet, reads replies and resends on error; during the data step it also carries the write
 * offset the device returns.
 */
using System;
using FlashProtocol;
using DeviceFlashing2;
using FlashErrors;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using Channels;

namespace App.Flashing
{
    internal class FlashWorker : IFlasher
    {
        private DevDescr device;
        private CommChannel channel;
        private DeviceFlasher protocol;
        private FlasherProgress progress;
        /// <summary>
        /// Backing delegates for the two events; both stay null until a handler is added, which is
        /// why they are checked before being invoked.
        /// </summary>
        private FlasherCompleted completed;

        public event FlasherProgress OnProgress { add { progress += value; } remove { progress -= value; } }
        public event FlasherCompleted OnCompeleted { add { completed += value; } remove { completed -= value; } }

        public FlashWorker(DevDescr device, CommChannel channel, DeviceFlasher protocol)
        {
            this.channel = channel;
            this.protocol = protocol;
            this.device = device;
        }

        public void Program(byte[] firmware)
        {
            // Returns at once, so the result is only signalled through OnCompeleted, raised on the
            // worker thread. The continuation runs whether Write returned or threw, so the channel
            // is closed either way.
            System.Threading.Tasks.Task.Run(() => Write(firmware)).ContinueWith(task => OnWriteFinished(task));
        }

        private bool Write(byte[] firmware)
        {
            FlashError result = FlashError.FE_SUCCESS;
            try
            {
                channel.Open();
                result = PrepareWrite();
                if (result != FlashError.FE_SUCCESS)
                {
                    ReportCompleted(result, ResourceHost.StringResources.GetString(0));
                    return false;
                }
                result = WriteData(firmware);
                if (result != FlashError.FE_SUCCESS)
                {
                    ReportCompleted(result, ResourceHost.StringResources.GetString(84));
                    return false;
                }
                result = SendStart();
                // A missing answer to the start command, which SendStart reports as FE_NO_ANSWER,
                // still counts as success.
                if (result == FlashError.FE_NO_ANSWER)
                {
                    result = FlashError.FE_SUCCESS;
                }
                ReportCompleted(result, null);
                return result == FlashError.FE_SUCCESS;
            }
            catch (FlasherException ex)
            {
                // Exceptions of other types are not caught here and end the task; the continuation
                // still closes the channel.
                FlashError error = result != FlashError.FE_SUCCESS ? result : FlashError.FE_EXCEPTION;
                ReportCompleted(error, ex.Message);
                return false;
            }
        }

        private void OnWriteFinished(IAsyncResult asyncResult)
        {
            channel.Close();
        }

        private FlashError PrepareWrite()
        {
            uint? offset = null;
            FlashError result;
            // A null offset tells Exchange not to track write offsets. A FlasherFailure gets one
            // more attempt, whose own exceptions propagate; any other exception becomes
            // FE_WRITE_PREP_FAILED.
            try
            {
                result = Exchange(protocol.GetWritePreparePacket(device), ref offset);
            }
            catch (FlasherFailure)
            {
                result = Exchange(protocol.GetWritePreparePacket(device), ref offset);
            }
            catch (Exception)
            {
                result = FlashError.FE_WRITE_PREP_FAILED;
                return result;
            }
            return result;
        }

        private FlashError SendStart()
        {
            uint? offset = null;
            try
            {
                return Exchange(protocol.GetStartPacket(device), ref offset);
            }
            catch (FlasherFailure)
            {
                return FlashError.FE_NO_ANSWER;
            }
        }

        private FlashError WriteData(byte[] firmware)
        {
            // Empty firmware skips the loop, reports progress (0, 0) and succeeds.
            int remaining = firmware.Length;
            uint? offset = 0u;
            while (remaining > 0)
            {
                if (progress != null)
                {
                    progress(firmware.Length, remaining);
                }
                // Chunks hold at most 1024 bytes and the last one is flagged. For 2500 bytes, with
                // the device advancing the offset by each chunk, this sends 1024 at 0, 1024 at
                // 1024, then 452 at 2048 marked last.
                int chunk = remaining > 1024 ? 1024 : remaining;
                byte[] packet = protocol.BuildWritePacket(device, firmware, offset.Value, chunk, chunk == remaining);
                FlashError result = Exchange(packet, ref offset);
                if (result != FlashError.FE_SUCCESS)
                {
                    return result;
                }
                // Remaining comes from the offset the device reported, not from the size of the
                // chunk just sent.
                remaining = (int)(firmware.Length - offset.Value);
            }
            if (progress != null)
            {
                progress(firmware.Length, 0);
            }
            return FlashError.FE_SUCCESS;
        }

        private FlashError Exchange(byte[] packet, ref uint? offset)
        {
            int retries = 3;
            FlashError result = FlashError.FE_SUCCESS;
            // The command code sits at byte 6 of FlashProtocol2 packets and at byte 0 otherwise;
            // it selects the reply parser and the read timeout.
            FlashCommand command = (FlashCommand)(protocol is FlashProtocol2 ? packet[6] : packet[0]);
            // Sends the packet up to four times in all while the result is an error.
            do
            {
                channel.Write(packet);
                int attempts = 5;
                int received;
                // A reply parsed as a FlashError keeps reading, up to six reads per send, so a
                // later good reply can replace it; an empty read ends the loop with the result
                // unchanged.
                do
                {
                    // Writes to flash media get the longer wait of 8000 instead of 1500.
                    int timeout = device.MediaType == DevMediaType.Flash && command == FlashCommand.Write ? 8000 : 1500;
                    byte[] reply = channel.Read(timeout);
                    received = reply != null ? reply.Length : 0;
                    if (received > 0)
                    {
                        object response = protocol.ParseResponse(device, command, reply);
                        if (response is FlashError)
                        {
                            result = (FlashError)response;
                        }
                        else
                        {
                            result = FlashError.FE_SUCCESS;
                            if (offset.HasValue)
                            {
                                ResultWrite write = response as ResultWrite;
                                if (write != null)
                                {
                                    // The offset is only updated when the caller passed a non-null
                                    // one and the reply is a ResultWrite.
                                    offset = write.next_offset;
                                }
                            }
                            // Zeroing received ends the read loop once a non-error reply arrives.
                            received = 0;
                        }
                    }
                }
                while (received > 0 && attempts-- > 0);
            }
            while (retries-- > 0 && result != FlashError.FE_SUCCESS);
            return result;
        }

        private void Fail(string message)
        {
            throw new FlasherException(message);
        }

        private void ReportCompleted(FlashError error, string message = null)
        {
            if (completed != null)
            {
                // Passes the device and a success flag derived from the error code, with no call
                // when nobody subscribed.
                completed(device, error == FlashError.FE_SUCCESS, message);
            }
        }
    }
}
