/*
 * Runs a WebSocket server that lets several diners at one table build an order together. Each JSON
 * message names a table session and a user. The handler records the sender's socket under that
 * table, stores the raw message per user and dish as the table's pending order, and pushes the
 * table's whole pending order to its other users. Open must be called once to start listening. The
 * three static collections are shared by every connection and by ClearTableCache, which empties a
 * table's pending order from outside the socket handlers.
 */
using Fleck;
using Newtonsoft.Json;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Models;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace EVMETOR.Food.Mobile.Service
{
    /// <summary>
    /// _allSockets holds the currently open connections. _tbDict maps table session to user
    /// identity to that user's latest socket. _tlistDict maps table session to user identity to
    /// dish number to the raw message last received for that dish.
    /// </summary>
    public static class OrderWebSocketHost
    {
        /// <summary>
        /// 多用户同步下单
        /// </summary>
        private static List<IWebSocketConnection> _allSockets = new List<IWebSocketConnection>();
        /// <summary>
        /// 桌台Session对应的桌台用户建立的链接
        /// </summary>
        private static LockDictionary<LockDictionary<IWebSocketConnection>> _tbDict = new LockDictionary<LockDictionary<IWebSocketConnection>>();
        /// <summary>
        /// 桌台Session对应的桌台用户临时下单的信息
        /// </summary>
        private static LockDictionary<LockDictionary<LockDictionary<string>>> _tlistDict = new LockDictionary<LockDictionary<LockDictionary<string>>>();

        /// <summary>
        /// 开放webSocket--socket
        /// </summary>
        public static void Open()
        {
            FleckLog.Level = LogLevel.Debug;

            var nport = 18090;
            string addressPort;
            addressPort = ConfigurationManager.AppSettings["addressPort"];
            if (!int.TryParse(addressPort, out nport))
            {
                nport = 18090;
            }
            nport++;
            var stUrl = "ws://0.0.0.0:" + nport;
            var server = new WebSocketServer(stUrl);
            server.Start(
                socket =>
                {
                    /// <summary>
                    /// 启动连接
                    /// </summary>
                    socket.OnOpen = () =>
                    {
                        ///建立的链接添加到集合里
                        lock (_allSockets)
                        {
                            _allSockets.Add(socket);
                        }
                    };
                    /// <summary>
                    /// 关闭链接
                    /// </summary>
                    socket.OnClose = () =>
                    {
                        //关闭掉本次链接
                        lock (_allSockets)
                        {
                            // Closed sockets are removed only from this list and stay registered
                            // in _tbDict; the _allSockets membership checks before each send in
                            // the message handler skip them.
                            _allSockets.Remove(socket);
                        }
                    };
                    ///消息内容
                    /// {
                    ///     SubmitOrder:true|false    是否已下单
                    ///     TableSessionId:''         桌台的SessionId
                    ///     DishNo:''                 菜品编码
                    ///     UserIdentity:''           用户当前的表示（同一团队使用相同用户，默认与当前团队名相同）
                    ///     OtherUi:'' 
                    /// }
                    /// message内容
                    socket.OnMessage = message =>
                    {
                        // Empty messages are ignored. So is text that does not parse as
                        // WebSocketMessage, which is logged and dropped, and any message without a
                        // table session id.
                        if (!string.IsNullOrEmpty(message))
                        {
                            ///json数据转换出错时，返回空
                            WebSocketMessage tdata = null;
                            try
                            {
                                tdata = Utility.ConvertToObject<WebSocketMessage>(message);
                            }
                            catch (Exception)
                            {
                                Logger.Error("SocketMessageError:data=" + message);
                            }
                            if (tdata != null && !string.IsNullOrEmpty(tdata.TableSessionId))
                            {
                                if (!_tbDict.ContainsKey(tdata.TableSessionId))
                                {
                                    // Created on the first message for a table. Entries in
                                    // _tlistDict are only ever created after this one, so any
                                    // table present there also has a _tbDict entry, which
                                    // ClearTableCache indexes directly.
                                    _tbDict.Change(tdata.TableSessionId, new LockDictionary<IWebSocketConnection> { });
                                }
                                // A user who reconnects with the same identity replaces the
                                // earlier socket, so each user at a table has one socket that
                                // receives updates.
                                if (_tbDict.ContainsKey(tdata.TableSessionId))
                                {
                                    /// 桌台sessionID下的用户链接
                                    _tbDict[tdata.TableSessionId].Change(tdata.UserIdentity, socket);

                                    //已经建立连接了
                                    if (!tdata.FirstLink)
                                    {
                                        // For a follow-up message, this makes sure the table and
                                        // the sender have pending-order maps before they are read
                                        // or written below.
                                        if (!_tlistDict.ContainsKey(tdata.TableSessionId))
                                        {
                                            _tlistDict.Change(tdata.TableSessionId, new LockDictionary<LockDictionary<string>> { });
                                        }
                                        if (!_tlistDict[tdata.TableSessionId].ContainsKey(tdata.UserIdentity))
                                        {
                                            _tlistDict[tdata.TableSessionId].Change(tdata.UserIdentity, new LockDictionary<string> { });
                                        }
                                        //清空订单
                                        if (tdata.Clear)
                                        {
                                            // Empties each user's dishes but keeps the user
                                            // entries, then falls through to the broadcast so the
                                            // other users receive the emptied order.
                                            var alluser = _tlistDict[tdata.TableSessionId];//临时数据
                                            foreach (var item in alluser)
                                            {
                                                alluser[item.Key].Clear();
                                            }
                                        }
                                        else
                                        {
                                            //下单成功就告诉其他团队成员已下单
                                            if (tdata.SubmitOrder)
                                            {
                                                // A submitted order is announced to every other user
                                                // with the plain text AlreadySubmitOrder. The
                                                // handler then returns, so the pending order is
                                                // neither updated nor broadcast.
                                                foreach (var item in _tbDict[tdata.TableSessionId])
                                                {
                                                    if (item.Key != tdata.UserIdentity)
                                                    {
                                                        lock (_allSockets)
                                                        {
                                                            if (_allSockets.Contains(item.Value))
                                                            {
                                                                if (item.Value.IsAvailable)
                                                                {
                                                                    item.Value.Send("AlreadySubmitOrder");
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                return;
                                            }
                                            ///是否要计算下单用户（主要是为了删除单个菜品）
                                            if (tdata.OtherUi != null)
                                            {
                                                // When OtherUi is set, the dish is stored under that
                                                // user instead of the sender, which lets one client
                                                // change another user's entry, such as removing a
                                                // single dish.
                                                if (!_tlistDict[tdata.TableSessionId].ContainsKey(tdata.OtherUi))
                                                {
                                                    _tlistDict[tdata.TableSessionId].Change(tdata.OtherUi, new LockDictionary<string> { });
                                                }
                                                if (!_tlistDict[tdata.TableSessionId][tdata.OtherUi].ContainsKey(tdata.DishNo))
                                                {
                                                    _tlistDict[tdata.TableSessionId][tdata.OtherUi].Change(tdata.DishNo, message);
                                                }
                                                else
                                                {
                                                    _tlistDict[tdata.TableSessionId][tdata.OtherUi][tdata.DishNo] = message;
                                                }
                                            }
                                            else
                                            {
                                                // Each dish keeps only the latest full message, so a
                                                // second message for the same dish replaces the
                                                // first instead of adding a line.
                                                if (!_tlistDict[tdata.TableSessionId][tdata.UserIdentity].ContainsKey(tdata.DishNo))
                                                {
                                                    _tlistDict[tdata.TableSessionId][tdata.UserIdentity].Change(tdata.DishNo, message);
                                                }
                                                else
                                                {
                                                    _tlistDict[tdata.TableSessionId][tdata.UserIdentity][tdata.DishNo] = message;
                                                }
                                            }
                                        }
                                        ///发送信息给桌台的其他用户
                                        foreach (var item in _tbDict[tdata.TableSessionId])
                                        {
                                            // The sender is skipped. Every other user whose socket
                                            // is still open and available receives the whole
                                            // table's pending order as JSON, keyed by user and
                                            // then by dish.
                                            if (item.Key != tdata.UserIdentity)
                                            {
                                                lock (_allSockets)
                                                {
                                                    if (_allSockets.Contains(item.Value))
                                                    {
                                                        if (item.Value.IsAvailable)
                                                        {
                                                            item.Value.Send(Utility.ToJson(_tlistDict[tdata.TableSessionId]));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // On a first-link message the sender only receives the
                                        // table's current pending order, if there is one; nothing
                                        // is stored or broadcast.
                                        if (_tlistDict.ContainsKey(tdata.TableSessionId))
                                        {
                                            socket.Send(Utility.ToJson(_tlistDict[tdata.TableSessionId]));
                                        }
                                    }
                                }
                            }
                        }
                    };
                }
            );
            Logger.Info("Socket监听启动 " + stUrl);
        }

        /// <summary>
        /// 清空缓存数据
        /// </summary>
        public static void ClearTableCache(string tableSessionId)
        {
            // Unlike a Clear message, this removes the table's user entries entirely, then sends
            // the empty order to every socket registered under the table.
            if (_tlistDict.ContainsKey(tableSessionId))
            {
                _tlistDict[tableSessionId].Clear();
                ///发送信息给桌台的所有用户
                foreach (var item in _tbDict[tableSessionId])
                {
                    item.Value.Send(Utility.ToJson(_tlistDict[tableSessionId]));
                }
            }
        }
    }
}
