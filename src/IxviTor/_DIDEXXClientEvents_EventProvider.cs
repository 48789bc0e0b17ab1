namespace IxviTor {
    using System;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Runtime.InteropServices.ComTypes;	
    /// <summary>
    /// Keeps one sink helper per subscribed handler across all three events, each with its own
    /// Advise cookie. The connection point is held from the first add until the remove that empties
    /// the list.
    /// </summary>
    internal sealed class _DIDEXXClientEvents_EventProvider : _DIDEXXClientEvents_Event, IDisposable {
        // Connection point container.
        private IConnectionPointContainer m_ConnectionPointContainer;
        // List that contain event sink helper / cookie pairs.
        private ArrayList m_aEventSinkHelpers;
        // Buffer for connection point.
        private IConnectionPoint m_ConnectionPoint;
        // Init connection point.
        private void Init() {
            // Find the connection point.
            IConnectionPoint pCP;
            // Create GUID.
            Guid guid = new Guid(new byte[] { 40, 174, 168, 253, 157, 204, 236, 67, 152, 124, 27, 197, 209, 215, 114, 178 });
            // The GUID names the outgoing event interface. If the container does not source it,
            // FindConnectionPoint throws, m_ConnectionPoint stays null, and the next add runs Init
            // again.
            m_ConnectionPointContainer.FindConnectionPoint(ref guid, out pCP);
            m_ConnectionPoint = pCP;
            // Create ArrayList.
            m_aEventSinkHelpers = new ArrayList();
        }

        public event _DIDEXXClientEvents_ErrorOccuredEventHandler ErrorOccured {
            add {
                lock(this) {
                    // The first add after construction, or after the last remove released the
                    // point, connects here and starts a fresh list.
                    if (m_ConnectionPoint == null) { Init(); }
                    // Create event sink helper.
                    _DIDEXXClientEvents_SinkHelper eventSinkHelper = new _DIDEXXClientEvents_SinkHelper();
                    // Start listening to events
                    int cookie = 0;
                    // Each add advises a separate sink, even for a handler that is already
                    // subscribed, so the component calls back once per subscription. If Advise
                    // throws, nothing is added to the list.
                    m_ConnectionPoint.Advise(eventSinkHelper, out cookie);
                    // Store cookie
                    eventSinkHelper.m_dwCookie = cookie;
                    // Add handler.
                    eventSinkHelper.m_ErrorOccuredDelegate = value;
                    // Store in list.
                    m_aEventSinkHelpers.Add(eventSinkHelper);
                }
            }
            remove {
                // With no list (nothing subscribed yet, or everything removed), remove does
                // nothing.
                lock(this) {
                    // If we have a list.
                    if (m_aEventSinkHelpers != null) {
                        // Get the count.
                        int count = m_aEventSinkHelpers.Count;
                        // Loop through each item in list.
                        for (int i = 0; i < count; i++) {
                            // Get sink helper.
                            _DIDEXXClientEvents_SinkHelper eventSinkHelper = (_DIDEXXClientEvents_SinkHelper)m_aEventSinkHelpers[i];
                            // Only the first helper holding an equal delegate is removed, so a
                            // handler added twice needs two removes. Helpers made for the other
                            // events never match, because this delegate field stays null in them.
                            if ((eventSinkHelper.m_ErrorOccuredDelegate != null) && (eventSinkHelper.m_ErrorOccuredDelegate.Equals(value))) {
                                // Remove from list.
                                m_aEventSinkHelpers.RemoveAt(i);
                                // Unsubscribe to events.
                                m_ConnectionPoint.Unadvise(eventSinkHelper.m_dwCookie);
                                // If we do not have any more sinks.
                                if (count <= 1) {
                                    // Release com object.
                                    Marshal.ReleaseComObject(m_ConnectionPoint);
                                    // count was read before RemoveAt, so count <= 1 means the list
                                    // has just emptied. Clearing both fields makes the next add
                                    // reconnect through Init.
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                // Done.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same add/remove pattern as ErrorOccured. A sink helper only carries the delegate for the
        /// event it was created for.
        /// </summary>
        public event _DIDEXXClientEvents_MessageReceivedEventHandler MessageReceived {
            add {
                lock(this) {
                    if (m_ConnectionPoint == null) { Init(); }
                    // Create event sink helper.
                    _DIDEXXClientEvents_SinkHelper eventSinkHelper = new _DIDEXXClientEvents_SinkHelper();
                    // Start listening to events
                    int cookie = 0;
                    m_ConnectionPoint.Advise(eventSinkHelper, out cookie);
                    // Store cookie
                    eventSinkHelper.m_dwCookie = cookie;
                    // Add handler.
                    eventSinkHelper.m_MessageReceivedDelegate = value;
                    // Store in list.
                    m_aEventSinkHelpers.Add(eventSinkHelper);
                }
            }
            remove {
                lock(this) {
                    // If we have a list.
                    if (m_aEventSinkHelpers != null) {
                        // Get the count.
                        int count = m_aEventSinkHelpers.Count;
                        // Loop through each item in list.
                        for (int i = 0; i < count; i++) {
                            // Get sink helper.
                            _DIDEXXClientEvents_SinkHelper eventSinkHelper = (_DIDEXXClientEvents_SinkHelper)m_aEventSinkHelpers[i];
                            if ((eventSinkHelper.m_MessageReceivedDelegate != null) && (eventSinkHelper.m_MessageReceivedDelegate.Equals(value))) {
                                // Remove from list.
                                m_aEventSinkHelpers.RemoveAt(i);
                                // Unsubscribe to events.
                                m_ConnectionPoint.Unadvise(eventSinkHelper.m_dwCookie);
                                // If we do not have any more sinks.
                                if (count <= 1) {
                                    // Release com object.
                                    Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                // Done.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same add/remove pattern as ErrorOccured. Removing a FileReceived handler never disturbs
        /// sinks for the other events.
        /// </summary>
        public event _DIDEXXClientEvents_FileReceivedEventHandler FileReceived {
            add {
                lock(this) {
                    if (m_ConnectionPoint == null) { Init(); }
                    // Create event sink helper.
                    _DIDEXXClientEvents_SinkHelper eventSinkHelper = new _DIDEXXClientEvents_SinkHelper();
                    // Start listening to events
                    int cookie = 0;
                    m_ConnectionPoint.Advise(eventSinkHelper, out cookie);
                    // Store cookie
                    eventSinkHelper.m_dwCookie = cookie;
                    // Add handler.
                    eventSinkHelper.m_FileReceivedDelegate = value;
                    // Store in list.
                    m_aEventSinkHelpers.Add(eventSinkHelper);
                }
            }
            remove {
                lock(this) {
                    // If we have a list.
                    if (m_aEventSinkHelpers != null) {
                        // Get the count.
                        int count = m_aEventSinkHelpers.Count;
                        // Loop through each item in list.
                        for (int i = 0; i < count; i++) {
                            // Get sink helper.
                            _DIDEXXClientEvents_SinkHelper eventSinkHelper = (_DIDEXXClientEvents_SinkHelper)m_aEventSinkHelpers[i];
                            if ((eventSinkHelper.m_FileReceivedDelegate != null) && (eventSinkHelper.m_FileReceivedDelegate.Equals(value))) {
                                // Remove from list.
                                m_aEventSinkHelpers.RemoveAt(i);
                                // Unsubscribe to events.
                                m_ConnectionPoint.Unadvise(eventSinkHelper.m_dwCookie);
                                // If we do not have any more sinks.
                                if (count <= 1) {
                                    // Release com object.
                                    Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                // Done.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The object must implement IConnectionPointContainer, or the cast throws here. No
        /// connection point is looked up until the first handler is added.
        /// </summary>
        public _DIDEXXClientEvents_EventProvider(object pObjectWithCP) {
            // Get source.
            m_ConnectionPointContainer = (IConnectionPointContainer)pObjectWithCP;
        }

        /// <summary>
        /// Unadvises every sink still subscribed and releases the connection point.
        /// </summary>
        public void Dispose() {
            lock(this) {
                if (m_ConnectionPoint != null) {
                    foreach (_DIDEXXClientEvents_SinkHelper eventSinkHelper in m_aEventSinkHelpers) {
                        m_ConnectionPoint.Unadvise(eventSinkHelper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            }
            GC.SuppressFinalize(this);
        }

    }
}
